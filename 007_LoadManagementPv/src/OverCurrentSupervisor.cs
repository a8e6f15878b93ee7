using log4net;
using LoadManagementPv.Enums;
using LoadManagementPv.Interfaces;
using LoadManagementPv.Structs;
using Schedulers;
using UnitValues;

namespace LoadManagementPv;

/// <summary>
///     Supervisor for over currents.
/// </summary>
public sealed class OverCurrentSupervisor : IOverCurrentSupervisor
{
    private static readonly ILog Logger = LogManager.GetLogger(typeof(OverCurrentSupervisor).FullName);

    /// <summary>
    /// Overcurrent triggers only above max current plus 10 A; with a 32 A limit a phase must exceed
    /// 42 A.
    /// </summary>
    public static readonly CurrentValue OverCurrentErrorThreshold = new Ampere(10);
    public static readonly CurrentValue LoadImbalanceErrorThreshold = new Ampere(10);

    /// <summary>
    /// With DurationBetweenSteps steps, the limit must be exceeded on consecutive checks for this
    /// long before the error turns active.
    /// </summary>
    public static readonly TimeSpan OverCurrentTolerancePeriod = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan LoadImbalanceTolerancePeriod = TimeSpan.FromSeconds(60);

    private readonly IDiscreteTimer _overCurrentTimer;
    private readonly IDiscreteTimer _loadImbalanceTimer;

    /// <summary>
    /// Null until the first notification, so the first check always reports a state, even Inactive.
    /// </summary>
    private ErrorState? _lastOverCurrentState;
    private ErrorState? _lastLoadImbalanceState;

    /// <summary>
    /// Smart meter currents per phase.
    /// </summary>
    public CurrentValue SmartMeterCurrentL1 { private get; set; } // I_L1
    public CurrentValue SmartMeterCurrentL2 { private get; set; } // I_L2
    public CurrentValue SmartMeterCurrentL3 { private get; set; } // I_L3


    public OverCurrentSupervisor() : this(new DiscreteTimer(LoadManagerPv.DurationBetweenSteps),
        new DiscreteTimer(LoadManagerPv.DurationBetweenSteps))
    {
    }

    public OverCurrentSupervisor(IDiscreteTimer overCurrentTimer, IDiscreteTimer loadImbalanceTimer)
    {
        _overCurrentTimer = overCurrentTimer;
        _overCurrentTimer.ExpirationTimeSpan = OverCurrentTolerancePeriod;
        _loadImbalanceTimer = loadImbalanceTimer;
        _loadImbalanceTimer.ExpirationTimeSpan = LoadImbalanceTolerancePeriod;
    }

    public LmConfig LmConfiguration { private get; init; }

    /// <summary>
    ///     Current situation of over current, notifies to deactivate an active error.
    /// </summary>
    public Action<ErrorState>? OnOverCurrentErrorStateChanged { private get; set; }

    /// <summary>
    ///     Current situation of load imbalance, notifies to deactivate an active error.
    /// </summary>
    public Action<ErrorState>? OnLoadImbalanceErrorStateChanged { private get; set; }

    /// <summary>
    ///     Check the Safety against a fuseOverCurrent and load Imbalance
    /// </summary>
    public void CheckOverCurrent()
    {
        CheckFuseOverCurrent();

        CheckLoadImbalance();
    }

    /// <summary>
    ///     Check for overcurrent in any phase
    /// </summary>
    private void CheckFuseOverCurrent()
    {
        // Any check below the limit resets the timer, so brief spikes never accumulate towards an
        // active error.
        if (CurrentLimitExceeded())
        {
            _overCurrentTimer.Increment();
            if (_overCurrentTimer.IsExpired()) NotifyOverCurrentState(ErrorState.Active);
        }
        else
        {
            NotifyOverCurrentState(ErrorState.Inactive);
            _overCurrentTimer.Reset();
        }
    }

    /// <summary>
    ///     If there is an imbalanceLimit Exceeded
    /// </summary>
    private void CheckLoadImbalance()
    {
        // If the configured number of phases is 1, there can be no possible load imbalance, as there is only consumption on one phase always.
        if(LmConfiguration.NumberOfPhases is NumberOfPhases.P1) return;
        
        // If the configured load management mode does not account for load imbalances, we do not need to check for them.
        // This is the case if no MaxLoadImbalance is configured or the assigned LmMode is set to Static, as we then do not account for load imbalances
        if(LmConfiguration.MaxLoadImbalance == null) return;
        if(LmConfiguration.Mode == LoadManagementMode.Static) return;
        
        if (LoadImbalanceLimitExceeded())
        {
            _loadImbalanceTimer.Increment();
            if (_loadImbalanceTimer.IsExpired()) NotifyLoadImbalanceState(ErrorState.Active);
        }
        else
        {
            NotifyLoadImbalanceState(ErrorState.Inactive);
            _loadImbalanceTimer.Reset();
        }
    }

    private bool CurrentLimitExceeded()
    {
        var currentMaxLimit = LmConfiguration.GetMaxCurrent() + OverCurrentErrorThreshold;

        return SmartMeterCurrentL1 > currentMaxLimit ||
               SmartMeterCurrentL2 > currentMaxLimit ||
               SmartMeterCurrentL3 > currentMaxLimit;
    }

    private bool LoadImbalanceLimitExceeded()
    {
        // Imbalance is the spread between the highest and lowest phase; with MaxLoadImbalance 16 A
        // the spread must exceed 26 A.
        var currentMaxLimit = LmConfiguration.MaxLoadImbalance + LoadImbalanceErrorThreshold;
        var currentLowestLimit = CurrentValue.Min(CurrentValue.Min(SmartMeterCurrentL1, SmartMeterCurrentL2),
            SmartMeterCurrentL3);
        var currentHighestLimit = CurrentValue.Max(CurrentValue.Max(SmartMeterCurrentL1, SmartMeterCurrentL2),
            SmartMeterCurrentL3);

        return currentHighestLimit - currentLowestLimit > currentMaxLimit;
    }

    private void NotifyOverCurrentState(ErrorState errorState)
    {
        // Only changes are notified; the state is stored before the callback, so a throwing
        // handler is logged and not retried.
        if (!_lastOverCurrentState.HasValue || errorState != _lastOverCurrentState.Value)
            try
            {
                LogStateAction(errorState == ErrorState.Inactive, $"Over current state: {errorState:G}");

                _lastOverCurrentState = errorState;
                OnOverCurrentErrorStateChanged?.Invoke(errorState);
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
            }
    }

    private void NotifyLoadImbalanceState(ErrorState errorState)
    {
        if (!_lastLoadImbalanceState.HasValue || errorState != _lastLoadImbalanceState.Value)
            try
            {
                LogStateAction(errorState == ErrorState.Inactive, $"Load imbalance error state: {errorState:G}");

                _lastLoadImbalanceState = errorState;
                OnLoadImbalanceErrorStateChanged?.Invoke(errorState);
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
            }
    }

    /// <summary>
    /// Clearing is logged as Info, raising as Warn.
    /// </summary>
    private static void LogStateAction(bool isInfo, string message)
    {
        if (isInfo) Logger.Info(message);
        else Logger.Warn(message);
    }
}
