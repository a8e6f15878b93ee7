/*
 * Watches that smart meter readings keep arriving and reports Alive or Dead on change.
 * SmartMeterIsAlive resets a step timer, and CheckingElapsedTime advances it and reports Dead once
 * it has expired. StartMonitoring sets the timeout from the configuration. In static mode no
 * timeout is set and the elapsed-time check does nothing, so Dead is not reported.
 */
using log4net;
using LoadManagementPv.Enums;
using LoadManagementPv.Interfaces;
using LoadManagementPv.Structs;
using Schedulers;

namespace LoadManagementPv;

/// <summary>
///     Evaluation of smart meter activity from the controlling smart meter
/// </summary>
public sealed class SmartMeterTimeoutSupervisor : ISmartMeterTimeoutSupervisor
{
    private readonly IDiscreteTimer _discreteTimer;
    private readonly object _accessLock = new();
    
    private static readonly ILog Logger =
        LogManager.GetLogger(typeof(SmartMeterTimeoutSupervisor).FullName);

    private SmartMeterState? _lastSmartMeterState;

    public SmartMeterTimeoutSupervisor() : this(new DiscreteTimer(LoadManagerPv.DurationBetweenSteps))
    {
    }

    public SmartMeterTimeoutSupervisor(IDiscreteTimer discreteTimer)
    {
        _discreteTimer = discreteTimer;
    }

    public SmartMeterConfig SmartMeterConfiguration { private get; init; }

    public LoadManagementMode LoadManagementMode { private get; init; }

    /// <summary>
    ///     Changing smart meter activity state.
    /// </summary>
    public Action<SmartMeterState>? OnSmartMeterLifeStateChanged { private get; set; }

    /// <summary>
    ///     Start smart meter monitoring.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when the configured timeout is not positive.</exception>
    public void StartMonitoring()
    {
        if (LoadManagementMode == LoadManagementMode.Static) return;

        var smartMeterConfig = SmartMeterConfiguration;
        // A zero or negative configured timeout is rejected before the timer is touched.
        if (smartMeterConfig.Timeout.TotalMilliseconds <= 0)
            throw new ArgumentOutOfRangeException(
                "Smart meter monitor timeout should be greater zero.");

        lock (_accessLock)
            _discreteTimer.ExpirationTimeSpan = SmartMeterConfiguration.Timeout;
        Logger.Info($"Start smart meter monitoring with timeout = {SmartMeterConfiguration.Timeout}");
    }

    /// <summary>
    ///     Set smart meter activity
    /// </summary>
    public void SmartMeterIsAlive()
    {
        // Alive is notified even in static mode, since this method does not check the mode.
        lock (_accessLock)
        {
            NotifySmartMeterState(SmartMeterState.Alive);
            _discreteTimer?.Reset();
        }
    }

    /// <summary>
    ///     Checking elapsed time since last smart meter activity.
    /// </summary>
    public void CheckingElapsedTime()
    {
        lock (_accessLock)
        {
            if (LoadManagementMode == LoadManagementMode.Static) return;


            // Expiry is checked before the increment, so Dead is reported on the call after the
            // step that reaches the timeout, and repeats are suppressed until Alive is seen again.
            if (_discreteTimer.IsExpired()) NotifySmartMeterState(SmartMeterState.Dead);

            _discreteTimer.Increment();
        }
    }

    private void NotifySmartMeterState(SmartMeterState smartMeterState)
    {
        // Only a change notifies; the first notification logs as Info, and later ones, including
        // recovery to Alive, log as Warn.
        if (!_lastSmartMeterState.HasValue || smartMeterState != _lastSmartMeterState.Value)
            try
            {
                LogStateAction(!_lastSmartMeterState.HasValue, $"Smart meter state: {smartMeterState:G}");

                // The state is stored before the callback runs, so a throwing callback is logged
                // but the same state is not sent again.
                _lastSmartMeterState = smartMeterState;
                OnSmartMeterLifeStateChanged?.Invoke(smartMeterState);
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
            }
    }

    private static void LogStateAction(bool isInfo, string message)
    {
        if (isInfo) Logger.Info(message);
        else Logger.Warn(message);
    }
}
