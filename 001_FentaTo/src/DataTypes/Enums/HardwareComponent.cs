using System.Runtime.CompilerServices;

namespace FentaTo.DataTypes.Enums
{
    /// <summary>
    /// Enumeration of supported <see cref="FentaTo.DataTypes.Enums.HardwareComponent"/>.
    /// </summary>
    public enum HardwareComponent
    {
        /// <summary>
        /// Literal <c>chargePoint</c>.
        /// </summary>
        ChargePoint,

        /// <summary>
        /// Literal <c>externalElectricMeter</c>.
        /// </summary>
        ExternalElectricMeter,

        /// <summary>
        /// Literal <c>inverter</c>
        /// </summary>
        Inverter
    }
}
