using FentaTo.Values;
using log4net;

namespace FentaTo.Tools;

/// <summary>
/// Helper class to log all values.
/// </summary>
public class ValueLogger : IValueLogger
{
    /// <summary>
    /// The logging service.
    /// </summary>
    private static readonly ILog Logger =
        LogManager.GetLogger(typeof(ValueLogger).FullName);

    /// <summary>
    /// Function to process the log.
    /// </summary>
    private readonly Action<uint, object, ValueSetState, ValueLogSettings>? _executeLogCallback = DoLog;

    /// <summary>
    /// The dictionary with values (key = co number) and their logsettings (value).
    /// </summary>
    private readonly Dictionary<uint, ValueLogSettings> _values =
        new Dictionary<uint, ValueLogSettings>();

    /// <summary>
    /// Initializes a new instance of the <see cref="ValueLogger"/> class.
    /// </summary>
    public ValueLogger()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ValueLogger"/> class.
    /// </summary>
    /// <param name="executeLogCallback">Function to process log.</param>
    public ValueLogger(Action<uint, object, ValueSetState, ValueLogSettings>? executeLogCallback)
    {
        // Passing null is allowed. ExecuteLog then logs an error for each call instead of logging
        // the value.
        _executeLogCallback = executeLogCallback;
    }

    /// <summary>
    /// A new CO will be inserted to log incoming changes.
    /// If a key is already inserted the log settings will be updated.
    /// </summary>
    /// <param name="coNumber">Number of CO to log.</param>
    /// <param name="logSettings">LogSettings of this CO.</param>
    public void SetupLogSettings(uint coNumber, ValueLogSettings logSettings)
    {
        // Calling this again for the same CO overwrites its earlier settings, so the last call
        // wins.
        if (!_values.ContainsKey(coNumber))
        {
            // Add
            _values.Add(coNumber, logSettings);
        }
        else
        {
            // Update
            _values[coNumber] = logSettings;
        }
    }

    /// <summary>
    /// Execute the log callback which was set up by constructor.
    /// </summary>
    /// <param name="coNumber">CO number to log.</param>
    /// <param name="value">Value to log (type is unknown).</param>
    /// <param name="valueState">State of the new value.</param>
    public void ExecuteLog(uint coNumber, object value, ValueSetState valueState)
    {
        // CO must exist
        if (!_values.ContainsKey(coNumber))
        {
            // COs that were never set up are ignored silently.
            return;
        }

        if (_executeLogCallback == null)
        {
            // This lookup mirrors the CO-info formatting in DoLog, so both messages name the CO
            // the same way.
            string coInfo = _values[coNumber].EntryName != null
                ? $"{coNumber} ({_values[coNumber].EntryName})"
                : $"{coNumber}";

            Logger.Error($"Callback function is missing for CO {coInfo}.");
            return;
        }

        _executeLogCallback(coNumber, value, valueState, _values[coNumber]);
    }

    /// <summary>
    /// Process the log.
    /// </summary>
    /// <param name="coNumber">CO number to log.</param>
    /// <param name="value">Value to log (type is unknown).</param>
    /// <param name="valueState">State of the new value.</param>
    /// <param name="logSettings">LogSettings for this CO.</param>
    private static void DoLog(
        uint coNumber,
        object value,
        ValueSetState valueState,
        ValueLogSettings logSettings)
    {
        string coInfo = logSettings.EntryName != null
            ? $"{coNumber} ({logSettings.EntryName})"
            : $"{coNumber}";

        // None suppresses change logs only. Unchanged values are logged only with Always,
        // and Undefined is always logged as an error.
        switch (valueState)
        {
            case ValueSetState.ChangedInternal:
                if (logSettings.ValueLogType != ValueLogType.None)
                {
                    Logger.Debug($"The CO {coInfo} was set to internal value {value}.");
                }

                break;
            case ValueSetState.ChangedKnx:
                if (logSettings.ValueLogType != ValueLogType.None)
                {
                    Logger.Info($"The CO {coInfo} was set to KNX value {value}.");
                }

                break;
            case ValueSetState.Unchanged:
                if (logSettings.ValueLogType == ValueLogType.Always)
                {
                    Logger.Info($"The CO {coInfo} was set to value {value}.");
                }

                break;
            case ValueSetState.Undefined:
                Logger.Error($"Undefined value log state for CO {coInfo}.");
                break;
            default:
                Logger.Error($"Invalid value log state for CO {coInfo}.");
                break;
        }
    }
}
