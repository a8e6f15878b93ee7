namespace FentaTo.Tools;

/// <summary>
/// Settings fo logging a CO.
/// </summary>
public struct ValueLogSettings
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ValueLogSettings"/> struct.
    /// </summary>
    /// <param name="valueLogType">Defines the type of logging.</param>
    /// <param name="entryName">Name of CO.</param>
    public ValueLogSettings(ValueLogType valueLogType, string entryName)
    {
        // entryName may be null. The log formatting then shows the bare CO number.
        ValueLogType = valueLogType;
        EntryName = entryName;
    }

    /// <summary>
    /// Gets or sets the type of logging.
    /// </summary>
    public ValueLogType ValueLogType { get; set; }

    /// <summary>
    /// Gets  the name of CO as defined in the settings file.
    /// </summary>
    public string? EntryName { get; }
}
