namespace HardwareInverter.DataTypes;

/// <summary>
///     Defines a battery data.
/// </summary>
public struct BatteryData
{
    /// <summary>
    ///     The DC power in [W].
    /// </summary>
    public float? DcPower;

    /// <summary>
    ///     The soc in [%].
    /// </summary>
    public float? SoC;
}
