namespace FentaTo.Values;

/// <summary>
/// Helper class which handles the logic to send and receive a boolean value.
/// </summary>
public class BoolValue : ValueBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="BoolValue"/> class.
    /// Constructor needs all settings to define when to send values from this class to the KNX bus.
    /// </summary>
    /// <param name="initialValue">Initial value.</param>
    /// <param name="valueSettings">Settings of CO type.</param>
    public BoolValue(bool? initialValue, ValueSettings valueSettings)
        : base(initialValue, valueSettings.SendOnValueChanged, valueSettings.IntervalTimer)
    {
    }

    /// <inheritdoc/>
    public override bool CheckTypeCorrectness(object newValue)
    {
        // Only a boxed bool passes. A null value is rejected, so SetValue reports it as Undefined.
        return newValue is bool;
    }
}
