/*
 * Reports whether a peak consumer is active and tells the caller when that state flips. Each
 * activity signal restarts a 20 s step timer, and while the timer runs the state is active. After
 * the timer expires, the state stays active until a smart meter reading is signaled after the last
 * evaluation.
 */
using log4net;
using LoadManagementPv.Interfaces;
using Schedulers;

namespace LoadManagementPv;

/// <summary>
///     Peak Consumer Activity Evaluation, if it is active there will be no charging.
/// </summary>
public class PeakConsumptionManager : IPeakConsumptionManager
{
    private static readonly TimeSpan PeakConsumerResetTimeout = TimeSpan.FromSeconds(20);
    private static readonly ILog Logger = LogManager.GetLogger(typeof(PeakConsumptionManager).FullName);
    private readonly object _accessLock = new();

    private readonly IDiscreteTimer _peakConsumerLockReset;

    private bool _lastPeakConsumptionState;
    private bool _smartMeterSignaled;

    public PeakConsumptionManager(IDiscreteTimer? timer = null)
    {
        _peakConsumerLockReset = timer ?? new DiscreteTimer(LoadManagerPv.DurationBetweenSteps);
        _peakConsumerLockReset.ExpirationTimeSpan = PeakConsumerResetTimeout;
        // Starting expired with the reading flag set makes the first evaluation return inactive,
        // which matches the initial false state, so no change is reported.
        _peakConsumerLockReset.ForceExpired();
        _smartMeterSignaled = true; //Prevent initial notification
    }

    /// <summary>
    ///     Peak Consumer Activity Evaluation
    /// </summary>
    /// <param name="active">Output activity signal.</param>
    /// <returns>true if activity was changed.</returns>
    public bool EvaluatePeakConsumerActivity(out bool active)
    {
        active = InternalEvaluatePeakConsumerActivity();
        if (active != _lastPeakConsumptionState)
        {
            _lastPeakConsumptionState = active;
            Logger.Info($"Peak consumer activity {(active ? "" : "de")}activated.");
            return true;
        }

        return false;
    }

    private bool InternalEvaluatePeakConsumerActivity()
    {
        lock (_accessLock)
        {
            _peakConsumerLockReset.Increment();
            if (_peakConsumerLockReset.IsExpired()) return !_smartMeterSignaled;

            // Clearing the flag on every active evaluation means deactivation needs a reading
            // signaled after the timer has run out.
            _smartMeterSignaled = false;
            return true;
        }
    }

    public void SignalPeakConsumerActivity()
    {
        lock (_accessLock)
        {
            _peakConsumerLockReset.Reset();
            Logger.Debug("Peak consumer activity signaled");
        }
    }

    public void SignalSmartMeterReading()
    {
        lock (_accessLock)
        {
            _smartMeterSignaled = true;
        }
    }
}
