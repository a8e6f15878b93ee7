namespace FentaTo.Values;

/// <summary>
/// Structure to define the value settings, mostly used in the values classes.
/// </summary>
public struct ValueSettings
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ValueSettings"/> struct.
    /// Constructor.
    /// </summary>
    /// <param name="onValueChanged">Defines if timer/reader (should) send requests always (w/wo threshold) or on value changed only (w/wo thresholds).</param>
    /// <param name="intervalTimer">Timer which triggers sending.</param>
    public ValueSettings(SendOnValueChanged onValueChanged, Timers.ITimer? intervalTimer = null)
    {
        // Both values can only be set here; the setters are private.
        SendOnValueChanged = onValueChanged;
        IntervalTimer = intervalTimer;
    }

    /// <summary>
    /// Gets a value indicating whether to defines if timer/reader (should) send requests always or on value changed only or never.
    /// </summary>
    public SendOnValueChanged SendOnValueChanged { get; private set; }

    /// <summary>
    /// Gets the timer which (can) trigger send (periodic) requests to the PelviVia.
    /// </summary>
    public Timers.ITimer? IntervalTimer { get; private set; }
}
