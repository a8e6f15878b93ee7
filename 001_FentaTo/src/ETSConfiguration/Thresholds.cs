namespace FentaTo.ETSConfiguration;

/// <summary>
/// Thresholds for sending values.
/// </summary>
public struct Thresholds
{
    /// <summary>
    /// Gets or sets the CurrentMilliAmpere threshold.
    /// </summary>
    public int CurrentMilliAmpere;

    /// <summary>
    /// Gets or sets the PowerWatt threshold.
    /// </summary>
    public int PowerWatt;

    /// <summary>
    /// Gets or sets the EnergyWattHour threshold.
    /// </summary>
    public int EnergyWattHour;

    /// <summary>
    /// Gets or sets the TemperatureKelvin threshold.
    /// </summary>
    public float TemperatureKelvin;

    /// <summary>
    /// Converts to string.
    /// </summary>
    /// <returns>Thresholds as string.</returns>
    public override string ToString()
    {
        // Each threshold is printed with its unit. For example, 500/100/10/0.5 prints as "500
        // mA/100 W/10 Wh/0.5 K".
        return $"Thresholds C/P/E/T: {CurrentMilliAmpere} mA/{PowerWatt} W/{EnergyWattHour} Wh/{TemperatureKelvin} K";
    }
}
