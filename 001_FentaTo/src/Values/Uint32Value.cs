using log4net;

namespace FentaTo.Values;

/// <summary>
/// Helper class which handles the logic to send and receive a Uint32 value.
/// </summary>
public class Uint32Value : ValueBase
{
    /// <summary>
    /// Threshold of this Uint32 value.
    /// </summary>
    private readonly uint _threshold;

    /// <summary>
    /// The helper for value checks.
    /// </summary>
    private readonly ValueHelper _helper = new();

    /// <summary>
    /// The logging service.
    /// </summary>
    private static readonly ILog Logger =
    LogManager.GetLogger(typeof(Uint32Value).FullName);

    /// <summary>
    /// Initializes a new instance of the <see cref="Uint32Value"/> class.
    /// Constructor needs all settings to define when to send values from this class to the KNX bus.
    /// </summary>
    /// <param name="initialValue">Initial value.</param>
    /// <param name="valueSettings">Settings of CO type.</param>
    /// <param name="threshold">Threshold for sending to the KNX bus.</param>
    public Uint32Value(
        uint? initialValue,
        ValueSettings valueSettings,
        uint threshold = 0)
        : base(initialValue, valueSettings.SendOnValueChanged, valueSettings.IntervalTimer)
    {
        // The default threshold of 0 means any difference from the last sent value is large enough
        // to send.
        _threshold = threshold;
    }

    /// <inheritdoc/>
    public override bool CheckTypeCorrectness(object newValue)
    {
        // Only a boxed uint passes, so an int literal is rejected even when it is positive.
        return newValue is uint;
    }

    /// <inheritdoc/>
    public override bool CheckThresholds(object newValue)
    {
        if (_lastKnxValue == null)
        {
            // With nothing sent yet there is no reference value, so the first value always passes.
            return true;
        }

        if (newValue == null)
        {
            Logger.Error("CheckThreshold was called with a type which is null");
            return false;
        }

        // The helper always subtracts the smaller value from the larger one, so the unsigned
        // difference cannot go below zero.
        return _helper.GenericThresholdCheck((uint)_lastKnxValue, (uint)newValue, _threshold);
    }
}
