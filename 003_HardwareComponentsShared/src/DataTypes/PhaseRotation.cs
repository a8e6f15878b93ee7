// ReSharper disable InconsistentNaming
namespace HardwareComponentsShared.DataTypes
{
    /// <summary>
    /// 3 phases: L1, L2, L3, but which is connected to house, which to the charging station?
    /// </summary>
    public enum PhaseRotation
    {
        /// <summary>
        /// House.L1 to Charger.L1
        /// </summary>
        HouseL1AndChargerL1 = 1,

        /// <summary>
        /// House.L2 to Charger.L1
        /// </summary>
        HouseL2AndChargerL1 = 2,

        /// <summary>
        /// House.L3 to Charger.L1
        /// </summary>
        HouseL3AndChargerL1 = 3,
    }
}
