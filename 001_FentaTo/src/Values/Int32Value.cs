using log4net;

namespace FentaTo.Values;

/// <summary>
/// Helper class which handles the logic to send and receive a Int32 value.
/// </summary>
public class Int32Value : ValueBase
{
    /// <summary>
    /// Threshold of this Int32 value.
    /// </summary>
    private readonly int _threshold;

    /// <summary>
    /// The helper for value checks.
    /// </summary>
    private readonly ValueHelper _helper = new();

    /// <summary>
    /// The logging service.
    /// </summary>
    private static readonly ILog Logger =
    LogManager.GetLogger(typeof(Int32Value).FullName);

    /// <summary>
    /// Initializes a new instance of the <see cref="Int32Value"/> class.
    /// Constructor needs all settings to define when to send values from this class to the KNX bus.
    /// </summary>
    /// <param name="initialValue">Initial value.</param>
    /// <param name="valueSettings">Settings of CO type.</param>
    /// <param name="threshold">Threshold for sending to the KNX bus.</param>
    public Int32Value(int? initialValue, ValueSettings valueSettings, int threshold = 0)
        : base(initialValue, valueSettings.SendOnValueChanged, valueSettings.IntervalTimer)
    {
        // The default threshold of 0 means any difference from the last sent value is large enough
        // to send.
        _threshold = threshold;
    }

    /// <inheritdoc/>
    public override bool CheckTypeCorrectness(object newValue)
    {
        // Only a boxed int passes. Other integer types, such as long, are rejected even when the
        // value fits.
        return newValue is int;
    }

    /// <inheritdoc/>
    public override bool CheckThresholds(object newValue)
    {
        // With nothing sent yet there is no reference value, so the first value always passes.
        if (_lastKnxValue == null)
        {
            return true;
        }

        if (newValue == null)
        {
            Logger.Error("CheckThreshold was called with a type which is null");
            return false;
        }

        // The send happens only if |new − last| is greater than _threshold. For example, last 100,
        // new 103, threshold 2 sends.
        return _helper.GenericThresholdCheck((int)_lastKnxValue, (int)newValue, _threshold);
    }
}
