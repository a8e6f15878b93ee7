using log4net;

namespace FentaTo.Values;

/// <summary>
/// Helper class which handles the logic to send and receive a byte value.
/// </summary>
public class ByteValue : ValueBase
{
    /// <summary>
    /// Threshold of this byte value.
    /// </summary>
    private readonly byte _threshold;

    /// <summary>
    /// The helper for value checks.
    /// </summary>
    private readonly ValueHelper _helper = new();

    /// <summary>
    /// The logging service.
    /// </summary>
    private static readonly ILog Logger =
    LogManager.GetLogger(typeof(ByteValue).FullName);

    /// <summary>
    /// Initializes a new instance of the <see cref="ByteValue"/> class.
    /// Constructor needs all settings to define when to send values from this class to the KNX bus.
    /// </summary>
    /// <param name="initialValue">Initial value.</param>
    /// <param name="valueSettings">Settings of CO type.</param>
    /// <param name="threshold">Threshold for sending to the KNX bus.</param>
    public ByteValue(
        byte? initialValue,
        ValueSettings valueSettings,
        byte threshold = 0)
        : base(initialValue, valueSettings.SendOnValueChanged, valueSettings.IntervalTimer)
    {
        // The default threshold of 0 means any difference from the last sent value is large enough
        // to send.
        _threshold = threshold;
    }

    /// <inheritdoc/>
    public override bool CheckTypeCorrectness(object newValue)
    {
        return newValue is byte;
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

        // The difference must be strictly greater than the threshold. For example, last 10, new
        // 15, threshold 5 gives a difference of 5, which does not send; new 16 does.
        return _helper.GenericThresholdCheck((byte)_lastKnxValue, (byte)newValue, _threshold);
    }
}
