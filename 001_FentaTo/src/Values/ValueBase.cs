using log4net;

namespace FentaTo.Values;

/// <summary>
/// Base class for all knx values counting on how values should be sent/received.
/// </summary>
public abstract class ValueBase : IValue
{
    /// <summary>
    /// Sending callback to KNX bus.
    /// </summary>
    private Action<object> _sendToKnxCB;

    /// <summary>
    /// Defines if value will be sent only on value change (with or without thresholds) or always (even value not changed).
    /// </summary>
    private readonly SendOnValueChanged _sendOnValueChanged;

    /// <summary>
    /// Timer which should trigger send requests in the interval.
    /// </summary>
    private readonly Timers.ITimer? _intervalTimer;

    /// <summary>
    /// The value from knx or user.
    /// </summary>
    protected object? _currentValue;

    /// <summary>
    /// The last value (received or writen to knx).
    /// </summary>
    protected object? _lastKnxValue;

    /// <summary>
    /// Dummy object for lock.
    /// </summary>
    private object _lockObject = new();

    /// <summary>
    /// The logging service.
    /// </summary>
    private static readonly ILog Logger =
        LogManager.GetLogger(typeof(ValueBase).FullName);

    /// <summary>
    /// Initializes a new instance of the <see cref="ValueBase"/> class.
    /// </summary>
    /// <param name="initialValue">The initial value, type is checked in the inherit classes: object is used to have this in the next lines.</param>
    /// <param name="sendOnValueChanged">Send behavior of CO. Needed here to bypass threshold checks, only <see cref="SendOnValueChanged"/> is checked.</param>
    /// <param name="intervalTimer">Timer which triggers send requests in the interval.</param>
    protected ValueBase(object? initialValue, SendOnValueChanged sendOnValueChanged, Timers.ITimer? intervalTimer = null)
    {
        // The initial value also counts as already sent, so threshold checks measure against it
        // from the start.
        _currentValue = initialValue;
        _lastKnxValue = initialValue;
        _sendOnValueChanged = sendOnValueChanged;

        _intervalTimer = intervalTimer;
        if (_intervalTimer != null)
        {
            // Each tick resends the current value whatever the send mode, and marks it as the last
            // sent value. The callback runs outside the lock so a slow send cannot block SetValue.
            _intervalTimer.Elapsed += (sender, args) =>
                {
                    object? value = null;
                    lock (_lockObject)
                    {
                        // When the value is still null, nothing is sent on the tick.
                        if (_currentValue == null)
                        {
                            return;
                        }

                        _lastKnxValue = _currentValue;
                        value = _currentValue;
                    }

                    _sendToKnxCB?.Invoke(value);
                };
        }
    }

    /// <summary>
    /// Add the callback function from AppConnector for sending requests used to send values to the KNX bus.
    /// </summary>
    /// <param name="cb">Callback function which is called if sending request should be done.</param>
    public void AddCallback(Action<object> cb)
    {
        // Only one callback is kept; a later call replaces the earlier one.
        _sendToKnxCB = cb;
    }

    /// <inheritdoc/>
    public ValueSetState SetValue(object newValue)
    {
        try
        {
            // A null newValue fails every type check, so null always ends here as Undefined.
            if (!CheckTypeCorrectness(newValue))
            {
                if (newValue == null)
                {
                    Logger.Warn("Received \'null\'. Ignoring");
                }
                else
                {
                    Logger.Fatal("SetValue was called with a value that has the wrong type: " + newValue.GetType());
                }

                return ValueSetState.Undefined;
            }

            bool sendToKnx = false;

            // The lock keeps the comparison and the update of _currentValue and _lastKnxValue
            // atomic against the interval timer.
            lock (_lockObject)
            {
                // set local value and check send condition
                if (_sendOnValueChanged == SendOnValueChanged.Always)
                {
                    // sending the value is independent of equality check and threshold checks
                    _lastKnxValue = newValue;
                    sendToKnx = true;
                }
                else if (CheckEquality(_currentValue, newValue))
                {
                    // nothing todo
                    return ValueSetState.Unchanged;
                }

                // When the mode is neither Always nor Enabled, the value is only stored. The
                // result is ChangedInternal, and it reaches the bus by a later timer tick.
                _currentValue = newValue;

                if (_sendOnValueChanged == SendOnValueChanged.Enabled)
                {
                    // Thresholds are measured against the last sent value, not the last set value.
                    // Small steps therefore add up until their total exceeds the threshold.
                    if (CheckThresholds(newValue))
                    {
                        _lastKnxValue = newValue;
                        sendToKnx = true;
                    }
                }
            }

            if (sendToKnx)
            {
                // The send runs outside the lock, so a callback that calls back into SetValue
                // cannot deadlock.
                _sendToKnxCB(newValue);
                return ValueSetState.ChangedKnx;
            }
        }
        catch (Exception ex)
        {
            Logger.Fatal("SetValue exception: " + ex.Message);
            throw;
        }

        return ValueSetState.ChangedInternal;
    }

    /// <inheritdoc/>
    public virtual bool CheckThresholds(object newValue)
    {
        // The default allows every change. Types without an override send on any inequality.
        return true;
    }

    /// <inheritdoc/>
    public virtual bool CheckEquality(object? first, object? second)
    {
        // A null on either side never counts as equal, so a value set after a null start always
        // goes on to the send checks.
        if (first == null || second == null)
        {
            return false;
        }

        return first.Equals(second);
    }

    /// <inheritdoc/>
    public abstract bool CheckTypeCorrectness(object newValue);
}
