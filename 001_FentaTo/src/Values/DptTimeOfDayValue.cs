using IPelviViaLoaderInterfaces;

namespace FentaTo.Values;

/// <summary>
/// Helper class which handles the logic to send and receive a DptTimeOfDay value.
/// </summary>
public class DptTimeOfDayValue : ValueBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DptTimeOfDayValue"/> class.
    /// Constructor needs all settings to define when to send values from this class to the KNX bus.
    /// </summary>
    /// <param name="initialValue">Initial value.</param>
    /// <param name="valueSettings">Settings of CO type.</param>
    public DptTimeOfDayValue(DptTimeOfDay initialValue, ValueSettings valueSettings)
        : base(initialValue, valueSettings.SendOnValueChanged, valueSettings.IntervalTimer)
    {
    }

    /// <inheritdoc/>
    public override bool CheckTypeCorrectness(object newValue)
    {
        // This class has no threshold override, so any non-equal DptTimeOfDay counts as a change.
        // Equality depends on DptTimeOfDay.Equals.
        return newValue is DptTimeOfDay;
    }
}
