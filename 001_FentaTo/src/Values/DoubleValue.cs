using log4net;

namespace FentaTo.Values;

/// <summary>
/// Helper class which handles the logic to send and receive a double value.
/// </summary>
public class DoubleValue : ValueBase
{
    /// <summary>
    /// Threshold of this double value.
    /// </summary>
    private readonly double _threshold;

    /// <summary>
    /// The helper for value checks.
    /// </summary>
    private readonly ValueHelper _helper = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="DoubleValue"/> class.
    /// Constructor needs all settings to define when to send values from this class to the KNX bus.
    /// </summary>
    /// <param name="initialValue">Initial value.</param>
    /// <param name="valueSettings">Settings of CO type.</param>
    /// <param name="threshold">The threshold (including Nan, infinity).</param>
    public DoubleValue(
        double? initialValue,
        ValueSettings valueSettings,
        double threshold = 0)
        : base(initialValue, valueSettings.SendOnValueChanged, valueSettings.IntervalTimer)
    {
        // The threshold is compared only after the NaN and infinity cases are settled, so it
        // applies to finite values only.
        _threshold = threshold;
    }

    /// <inheritdoc/>
    public override bool CheckTypeCorrectness(object newValue)
    {
        return newValue is double;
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

        // These casts require both stored values to be boxed doubles, which CheckTypeCorrectness
        // enforces for new values.
        var lastValue = (double)_lastKnxValue;
        var currentValue = (double)newValue;

        // handle not a number
        if (double.IsNaN(lastValue) || double.IsNaN(currentValue))
        {
            // only if both are nan, nothing will be send
            return !(double.IsNaN(lastValue) == double.IsNaN(currentValue));
        }

        // handle negative infinity
        if (double.IsNegativeInfinity(lastValue) || double.IsNegativeInfinity(currentValue))
        {
            // A move to or from negative infinity always counts as a change. Two negative
            // infinities count as no change, and no subtraction is attempted on them.
            return !(double.IsNegativeInfinity(lastValue) == double.IsNegativeInfinity(currentValue));
        }

        // handle positive infinity
        if (double.IsPositiveInfinity(lastValue) || double.IsPositiveInfinity(currentValue))
        {
            // The same rule applies to positive infinity: a change of infinity state sends, and
            // staying at positive infinity does not.
            return !(double.IsPositiveInfinity(lastValue) == double.IsPositiveInfinity(currentValue));
        }

        // Both values are finite here. The absolute difference must exceed the threshold, so with
        // threshold 0.5, a change from 1.0 to 1.5 does not send.
        return _helper.GenericThresholdCheck(lastValue, currentValue, _threshold);
    }

    /// <summary>
    /// The logging service.
    /// </summary>
    private static readonly ILog Logger =
    LogManager.GetLogger(typeof(DoubleValue).FullName);
}
