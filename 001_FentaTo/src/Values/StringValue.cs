namespace FentaTo.Values;

/// <summary>
/// Helper class which handles the logic to send and receive a string value.
/// </summary>
public class StringValue : ValueBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StringValue"/> class.
    /// Constructor needs all settings to define when to send values from this class to the KNX bus.
    /// </summary>
    /// <param name="initialValue">Initial value.</param>
    /// <param name="valueSettings">Settings of CO type.</param>
    public StringValue(string initialValue, ValueSettings valueSettings)
        : base(initialValue, valueSettings.SendOnValueChanged, valueSettings.IntervalTimer)
    {
    }

    /// <inheritdoc/>
    public override bool CheckTypeCorrectness(object newValue)
    {
        // Any non-null string passes. Comparison uses string.Equals, which is ordinal and
        // case-sensitive.
        return newValue is string;
    }
}
