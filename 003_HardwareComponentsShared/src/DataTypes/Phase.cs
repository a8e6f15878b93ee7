// ReSharper disable InconsistentNaming
namespace HardwareComponentsShared.DataTypes
{
    /// <summary>
    /// Values start at 1 so they match phase numbers L1 to L3.
    /// </summary>
    public enum Phase
    {
        /// <summary>
        /// Phase 1
        /// </summary>
        L1 = 1,

        /// <summary>
        /// Phase 2
        /// </summary>
        L2 = 2,

        /// <summary>
        /// Phase 3
        /// </summary>
        L3 = 3,
    }
}
