using log4net;

namespace FentaTo.Values;

/// <summary>
/// Helper class which handles the logic to send and receive a ushort value.
/// </summary>
public class UShortValue : ValueBase
{
    /// <summary>
    /// Threshold of this ushort value.
    /// </summary>
    private readonly ushort _threshold;

    /// <summary>
    /// The helper for value checks.
    /// </summary>
    private readonly ValueHelper _helper = new();

    /// <summary>
    /// The logging service.
    /// </summary>
    private static readonly ILog Logger =
    LogManager.GetLogger(typeof(UShortValue).FullName);

    /// <summary>
    /// Initializes a new instance of the <see cref="UShortValue"/> class.
    /// Constructor needs all settings to define when to send values from this class to the KNX bus.
    /// </summary>
    /// <param name="initialValue">Initial value.</param>
    /// <param name="valueSettings">Settings of CO type.</param>
    /// <param name="threshold">Threshold for sending to the KNX bus.</param>
    public UShortValue(
        ushort? initialValue,
        ValueSettings valueSettings,
        ushort threshold = 0)
        : base(initialValue, valueSettings.SendOnValueChanged, valueSettings.IntervalTimer)
    {
        // The default threshold of 0 means any difference from the last sent value is large enough
        // to send.
        _threshold = threshold;
    }

    /// <inheritdoc/>
    public override bool CheckTypeCorrectness(object newValue)
    {
        // Only a boxed ushort passes. An int value holding a small number is rejected.
        return newValue is ushort;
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

        // Larger minus smaller is computed in ushort. For example, last 500, new 520, threshold 10
        // sends.
        return _helper.GenericThresholdCheck((ushort)_lastKnxValue, (ushort)newValue, _threshold);
    }
}
