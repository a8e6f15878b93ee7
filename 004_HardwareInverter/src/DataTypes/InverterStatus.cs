namespace HardwareInverter.DataTypes;

/// <summary>
///     Defines the inverter status.
/// </summary>
public enum InverterStatus
{
    /// <summary>
    ///     The inverter status is unknown.
    /// </summary>
    Unknown,

    /// <summary>
    ///     The inverter is in error.
    /// </summary>
    Fault,

    /// <summary>
    ///     The inverter is waiting for power production.
    /// </summary>
    Available,

    /// <summary>
    ///     The inverter is producing power.
    /// </summary>
    OperatingFeedIn,

    /// <summary>
    ///     Indicates that the power is produced by the inverter and used to charge the battery.
    /// </summary>
    OperatingCharging
}
