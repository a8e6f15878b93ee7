/*
 * Coordinates PV-aware load management for a set of electrical consumers. Setters record smart
 * meter, inverter, battery and charging-mode input into an input state buffer. A periodic
 * calculation step copies that buffer into a snapshot and runs the layer calculation and setpoint
 * control on it. Smart meter setters keep the per-phase maximum since the last snapshot, guarded
 * by one lock that the snapshot step also takes. A second periodic entry point runs the
 * over-current and smart meter timeout supervisors and forwards any change of emergency
 * interruption state to every consumer, while supervisor errors flow through one handler into the
 * emergency monitoring and the OnErrorStateChanged callback.
 */
using HardwareComponents.ChargePoints;
using log4net;
using LoadManagementPv.Enums;
using LoadManagementPv.Extensions;
using LoadManagementPv.Interfaces;
using LoadManagementPv.LayerManagement;
using LoadManagementPv.Structs;
using UnitValues;

namespace LoadManagementPv;

/// <summary>
/// Class for manager for the communication processing according to the PV system requirements.
/// Using: set values for wallbox(es) (setpoint current) and set charging mode.
/// </summary>
public class LoadManagerPv : ILoadManagerPv
{
    #region Private Properties

    private static readonly ILog Logger = LogManager.GetLogger(typeof(LoadManagerPv).FullName);

    #endregion

    #region Private Fields

    /// <summary>
    /// Set by Dispose; every public method that checks it then throws ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Becomes true only at the end of Start; until then SetActiveChargingMode does not raise
    /// ActiveChargingModeChanged.
    /// </summary>
    private bool _isStarted;

    private readonly ILayerManagement _layerManagement;

    private readonly IChargingModeFilter _chargingModeFilter;

    private readonly IMeasurementAndControl _measurementAndControl;

    private readonly ISmartMeterTimeoutSupervisor _smartMeterTimeoutSupervisor;

    private readonly IOverCurrentSupervisor _overCurrentSupervisor;

    private readonly IEmergencyInterruptionMonitoring _emergencyInterruptionMonitoring;

    /// <summary>
    /// Interruption state last forwarded to the consumers; null until the first evaluation, so the
    /// first evaluated state differs from it and is always forwarded.
    /// </summary>
    private InterruptionState? _lastEmergencyInterruptionState;

    /// <summary>
    /// Receives the setter writes; Execute works on the snapshot taken from it, not on this buffer.
    /// </summary>
    private readonly IStateBuffer _stateBufferIn;

    /// <summary>
    /// Snapshot the calculation works on; replaced at each step and passed by ref, so layer
    /// management or measurement and control may swap it.
    /// </summary>
    private IReadOnlyStateBuffer _stateBufferOut = new StateBuffer();

    /// <summary>
    /// Guards the max accumulators and the smart meter fields of the input buffer while the
    /// snapshot is taken.
    /// </summary>
    private readonly object _lockStateBuffer = new();

    /// <summary>
    /// Per-phase maximum current since the last snapshot, reset to a fresh reading at each step so
    /// each step sees only its own window of readings.
    /// </summary>
    private SmartMeterCurrentReading _maxCurrentForNextCalculation = new();

    /// <summary>
    /// Per-phase maximum active power for the same window; the power setters take the first reading
    /// of a window as is.
    /// </summary>
    private SmartMeterActivePowerReading _maxPowerForNextCalculation = new();

    /// <summary>
    /// Collects peak-consumer and smart meter signals; evaluated once per calculation step.
    /// </summary>
    private readonly IPeakConsumptionManager _peakConsumptionManager;

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets the load management (lm) configuration, needed for the calculations lm internal.
    /// </summary>
    public LmConfig LmConfiguration { get; }

    /// <summary>
    /// Gets or sets a list of all electrical consumers with the prio on first position.
    /// </summary>
    public IList<ILoadManagementConsumer> ElectricalConsumers { get; init; }

    /// <summary>
    /// Event handler that is raised whenever the ActiveChargingMode changes the value.
    /// </summary>
    public event Action<ChargingMode>? ActiveChargingModeChanged;

    #endregion

    #region Public Methods

    /// <summary>
    /// Class for manager for the communication processing according to the PV system requirements.
    /// Using: set values for wallbox(es) (setpoint current) and set charging mode.
    /// </summary>
    /// <param name="lmConfig">Configuration for the load management (lm), needed for the calculations lm internal.</param>
    public LoadManagerPv(LmConfig lmConfig) : this(lmConfig, null, null, null, null, null, null, null, null)
    {
    }

    /// <summary>
    /// Class for manager for the communication processing according to the PV system requirements.
    /// Using: set values for wallbox(es) (setpoint current) and set charging mode.
    /// </summary>
    /// <param name="lmConfig">Configuration for the load management (lm), needed for the calculations lm internal.</param>
    internal LoadManagerPv(
        LmConfig lmConfig,
        IChargingModeFilter? chargingModeFilter = null,
        ILayerManagement? layerManagement = null,
        IMeasurementAndControl? measurementAndControl = null,
        ISmartMeterTimeoutSupervisor? smartMeterTimeoutSupervisor = null,
        IEmergencyInterruptionMonitoring? emergencyInterruptionMonitoring = null,
        IOverCurrentSupervisor? overCurrentSupervisor = null,
        IStateBuffer? stateBuffer = null,
        IPeakConsumptionManager? peakConsumptionManager = null)
    {
        LmConfiguration = lmConfig;

        _stateBufferIn = stateBuffer ?? new StateBuffer();

        _chargingModeFilter = chargingModeFilter ?? new ChargingModeFilter();
        // The filter is given the configured set of allowed charging modes, which
        // SetActiveChargingMode then goes through.
        _chargingModeFilter.AllowedChargingModes = LmConfiguration.AllowedChargingModes;

        _emergencyInterruptionMonitoring = emergencyInterruptionMonitoring ?? new EmergencyInterruptionMonitoring();

        _measurementAndControl = measurementAndControl ?? new MeasurementAndControl()
        {
            LmConfig = LmConfiguration
        };
        // Callbacks are assigned after construction so that injected instances are wired to this
        // manager as well as default ones.
        _measurementAndControl.OnSmartMeterValueStateChanged = OnSmartMeterValueStateChanged;

        // Measurement and control is built first because the default layer management takes it as
        // an argument.
        _layerManagement = layerManagement ?? new LayerManagement.LayerManagement(LmConfiguration, _measurementAndControl);
        // Hands the first layer of that layer management back to measurement and control.
        _measurementAndControl.FirstLmLayer = _layerManagement.FirstLayer;

        _smartMeterTimeoutSupervisor = smartMeterTimeoutSupervisor ?? new SmartMeterTimeoutSupervisor
        {
            SmartMeterConfiguration = LmConfiguration.SmartMeterConfiguration,
            LoadManagementMode = LmConfiguration.Mode
        };
        // Timeout life-state changes become SmartMeterTimeout errors through
        // OnSmartMeterStateChanged.
        _smartMeterTimeoutSupervisor.OnSmartMeterLifeStateChanged = OnSmartMeterStateChanged;

        _overCurrentSupervisor = overCurrentSupervisor ?? new OverCurrentSupervisor
        {
            LmConfiguration = LmConfiguration
        };
        // Over-current and load-imbalance state changes are both mapped to load management errors
        // of their own type.
        _overCurrentSupervisor.OnOverCurrentErrorStateChanged = OnOverCurrentErrorStateChanged;
        _overCurrentSupervisor.OnLoadImbalanceErrorStateChanged = OnLoadImbalanceErrorStateChanged;

        _peakConsumptionManager = peakConsumptionManager ?? new PeakConsumptionManager();
    }

    #endregion

    #region Event Handlers
    
    /// <summary>
    /// Receives every error state change; the getter is private, so only this class invokes it, and
    /// exceptions it throws are caught and logged.
    /// </summary>
    public Action<LoadManagementError>? OnErrorStateChanged
    {
        private get;
        set;
    }

    /// <summary>
    /// Runs one calculation step: snapshot inputs, evaluate peak consumption, pull consumer data,
    /// calculate on the thread pool, then push results to all consumers concurrently.
    /// ElectricalConsumers is used without a null check, so it must be set before the first call.
    /// </summary>
    public async Task TriggerNextCalculationStepAsync()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        // In static mode the smart meter values are replaced by the sum of what the consumers
        // draw; they are written before the snapshot so this step already uses them.
        if (LmConfiguration.Mode == LoadManagementMode.Static)
        {
            var inputCurrent = GetInputCurrentForStaticLoadManagement();
            _stateBufferIn.SmartMeterCurrent.L1 = inputCurrent.L1;
            _stateBufferIn.SmartMeterCurrent.L2 = inputCurrent.L2;
            _stateBufferIn.SmartMeterCurrent.L3 = inputCurrent.L3;

            // The power fields are built from the same phase currents through the PowerValue
            // constructor.
            _stateBufferIn.SmartMeterPower.L1 = new PowerValue(inputCurrent.L1);
            _stateBufferIn.SmartMeterPower.L2 = new PowerValue(inputCurrent.L2);
            _stateBufferIn.SmartMeterPower.L3 = new PowerValue(inputCurrent.L3);
        }

        // Pull new smart meter data snapshot
        lock (_lockStateBuffer)
        {
            // Taken under the lock the smart meter setters use, so no setter is midway through its
            // update when the copy is made.
            _stateBufferOut = _stateBufferIn.GetSnapshot();

            // Do not clear smart meter power values because we can only update them when a new message is received.
            _maxCurrentForNextCalculation = new SmartMeterCurrentReading();
            // Resetting both accumulators starts a new max window, so the next reading of a phase
            // replaces the held value in the input buffer instead of being compared with older
            // readings.
            _maxPowerForNextCalculation = new SmartMeterActivePowerReading();
        }

        // Check peak consumption
        if (_peakConsumptionManager.EvaluatePeakConsumerActivity(out var activePeakConsumption))
        {
            // The evaluated peak consumption is passed to every consumer only when the manager
            // reports it as active.
            ElectricalConsumers.ForEach(c => c.PeakConsumer(activePeakConsumption));
        }

        // Pull all new data from electrical consumers
        ElectricalConsumers.ForEach(c => c.Pull());

        // Start processing
        await Task.Run(Execute).ConfigureAwait(false);

        // Push all new data to electrical consumers
        await Task.WhenAll(
            ElectricalConsumers.Select(consumer => consumer.Push())).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the supervisors once and applies any change of emergency interruption state to the
    /// consumers. The checks come before SignalNextStep so that errors the checks report during the
    /// call reach the monitoring before it is stepped and evaluated.
    /// </summary>
    public async Task RunEmergencyInterruptionSupervisor()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        // Static mode supervises the summed consumer currents instead of meter readings.
        if (LmConfiguration.Mode == LoadManagementMode.Static)
        {
            var inputCurrent = GetInputCurrentForStaticLoadManagement();
            _overCurrentSupervisor.SmartMeterCurrentL1 = inputCurrent.L1;
            _overCurrentSupervisor.SmartMeterCurrentL2 = inputCurrent.L2;
            _overCurrentSupervisor.SmartMeterCurrentL3 = inputCurrent.L3;
        }

        _overCurrentSupervisor.CheckOverCurrent();
        _smartMeterTimeoutSupervisor.CheckingElapsedTime();

        _emergencyInterruptionMonitoring.SignalNextStep();
        await HandleEmergencyInterruption();
    }

    #endregion

    #region Setter for Interface ILoadManagerPv

    /// <inheritdoc />
    public bool SetActiveChargingMode(ChargingMode chargingMode)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        // The filter decides which mode becomes active; its active mode, not the requested one, is
        // stored, and its success flag is returned.
        var isSuccessful = _chargingModeFilter.SetActiveChargingMode(chargingMode);

        if (_stateBufferIn.ActiveChargingMode != _chargingModeFilter.ActiveChargingMode)
        {
            _stateBufferIn.ActiveChargingMode = _chargingModeFilter.ActiveChargingMode;
            Logger.Info($"Active charging mode: {_chargingModeFilter.ActiveChargingMode:G}");
        }

        // Signal
        if (_isStarted && ActiveChargingModeChanged != null)
        {
            ActiveChargingModeChanged.Invoke(_chargingModeFilter.ActiveChargingMode);
        }

        return isSuccessful;
    }

    /// <inheritdoc />
    public void SmartMeterMonitoringObjectTriggered()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        // Counts as a sign of life without carrying any value.
        _smartMeterTimeoutSupervisor.SmartMeterIsAlive();
        _peakConsumptionManager.SignalSmartMeterReading();
    }

    /// <inheritdoc />
    public void SetSmartMeterCurrentL1(CurrentValue currentValue)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        lock (_lockStateBuffer)
        {
            // Keeps the highest L1 current since the last snapshot. Example: readings 12 A, 18 A
            // and 15 A leave 18 A. A missing value counts as 0 A, so any negative reading is
            // stored as 0 A. A NaN is kept, so that the reading counts as incomplete.
            _maxCurrentForNextCalculation.L1 = currentValue.IsNaN ? currentValue :
                CurrentValue.Max(_maxCurrentForNextCalculation.L1 ?? CurrentValue.CurrentZero, currentValue);
            _stateBufferIn.SmartMeterCurrent.L1 = _maxCurrentForNextCalculation.L1;

            _overCurrentSupervisor.SmartMeterCurrentL1 = _maxCurrentForNextCalculation.L1;
        }

        _smartMeterTimeoutSupervisor.SmartMeterIsAlive();
        _peakConsumptionManager.SignalSmartMeterReading();
    }

    /// <inheritdoc />
    public void SetSmartMeterCurrentL2(CurrentValue currentValue)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        lock (_lockStateBuffer)
        {
            // Phase L2 follows the same rule as L1; the over-current supervisor likewise receives
            // the window maximum, not the latest reading.
            _maxCurrentForNextCalculation.L2 = currentValue.IsNaN ? currentValue :
                CurrentValue.Max(_maxCurrentForNextCalculation.L2 ?? CurrentValue.CurrentZero, currentValue);
            _stateBufferIn.SmartMeterCurrent.L2 = _maxCurrentForNextCalculation.L2;

            _overCurrentSupervisor.SmartMeterCurrentL2 = _maxCurrentForNextCalculation.L2;
        }

        _smartMeterTimeoutSupervisor.SmartMeterIsAlive();
        _peakConsumptionManager.SignalSmartMeterReading();
    }

    /// <inheritdoc />
    public void SetSmartMeterCurrentL3(CurrentValue currentValue)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        lock (_lockStateBuffer)
        {
            // Phase L3 follows the same rule as L1 and L2.
            _maxCurrentForNextCalculation.L3 = currentValue.IsNaN ? currentValue :
                CurrentValue.Max(_maxCurrentForNextCalculation.L3 ?? CurrentValue.CurrentZero, currentValue);
            _stateBufferIn.SmartMeterCurrent.L3 = _maxCurrentForNextCalculation.L3;

            _overCurrentSupervisor.SmartMeterCurrentL3 = _maxCurrentForNextCalculation.L3;
        }

        _smartMeterTimeoutSupervisor.SmartMeterIsAlive();
        _peakConsumptionManager.SignalSmartMeterReading();
    }

    /// <inheritdoc />
    public void SetSmartMeterPowerL1(PowerValue powerValue)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        lock (_lockStateBuffer)
        {
            // Unlike current, the first reading of a window is taken as is instead of being
            // compared with zero, so negative values survive. Example: -500 W then -300 W leaves
            // -300 W; after a reset, -500 W alone leaves -500 W. Power readings are not passed to
            // the over-current supervisor.
            _maxPowerForNextCalculation.L1 = _maxPowerForNextCalculation.L1 == null
                ? powerValue
                : PowerValue.Max(_maxPowerForNextCalculation.L1, powerValue);
            _stateBufferIn.SmartMeterPower.L1 = _maxPowerForNextCalculation.L1;
        }

        _smartMeterTimeoutSupervisor.SmartMeterIsAlive();
        _peakConsumptionManager.SignalSmartMeterReading();
    }

    /// <inheritdoc />
    public void SetSmartMeterPowerL2(PowerValue powerValue)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        lock (_lockStateBuffer)
        {
            // Same first-then-max rule as phase L1.
            _maxPowerForNextCalculation.L2 = _maxPowerForNextCalculation.L2 == null
                ? powerValue
                : PowerValue.Max(_maxPowerForNextCalculation.L2, powerValue);
            _stateBufferIn.SmartMeterPower.L2 = _maxPowerForNextCalculation.L2;
        }

        _smartMeterTimeoutSupervisor.SmartMeterIsAlive();
        _peakConsumptionManager.SignalSmartMeterReading();
    }

    /// <inheritdoc />
    public void SetSmartMeterPowerL3(PowerValue powerValue)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        lock (_lockStateBuffer)
        {
            // Same first-then-max rule as phase L1.
            _maxPowerForNextCalculation.L3 = _maxPowerForNextCalculation.L3 == null
                ? powerValue
                : PowerValue.Max(_maxPowerForNextCalculation.L3, powerValue);
            _stateBufferIn.SmartMeterPower.L3 = _maxPowerForNextCalculation.L3;
        }

        _smartMeterTimeoutSupervisor.SmartMeterIsAlive();
        _peakConsumptionManager.SignalSmartMeterReading();
    }

    /// <summary>
    /// Only records the activity; consumers learn of it at the next calculation step through
    /// EvaluatePeakConsumerActivity.
    /// </summary>
    public void PeakConsumerTriggered()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        _peakConsumptionManager.SignalPeakConsumerActivity();
    }

    /// <inheritdoc />
    public void SetLoadPeakManagementValue(CurrentValue currentValue)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        // Not used in loadmanagement
    }

    /// <inheritdoc />
    public void SetConsumerBoostState(SlotNumber slot, bool enable)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        // Add and remove are guarded by Contains, so these calls never add a slot twice and
        // removing an absent slot does nothing.
        var isInQueue = _stateBufferIn.ConsumersWithBoostState.Contains(slot);

        if (enable)
        {
            if (!isInQueue)
            {
                _stateBufferIn.ConsumersWithBoostState.Add(slot);
            }
        }
        else
        {
            if (isInQueue)
            {
                _stateBufferIn.ConsumersWithBoostState.Remove(slot);
            }
        }
    }

    /// <inheritdoc />
    public void SetConsumerPrioState(SlotNumber slot, bool enable)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        // Same idempotent handling as the boost list.
        var isInQueue = _stateBufferIn.ConsumersWithPrioState.Contains(slot);

        if (enable)
        {
            if (!isInQueue)
            {
                _stateBufferIn.ConsumersWithPrioState.Add(slot);
            }
        }
        else
        {
            if (isInQueue)
            {
                _stateBufferIn.ConsumersWithPrioState.Remove(slot);
            }
        }
    }

    /// <inheritdoc />
    public void SetStartTimeForChargingModeNight(DateTime startTime)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        // Stored in the input buffer; takes effect from the next snapshot.
        _stateBufferIn.StartTimeForChargingModeNight = startTime;
    }

    /// <inheritdoc />
    public void SetEnergyValueForChargingModeNight(EnergyValue energyValue)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        _stateBufferIn.EnergyValueForChargingModeNight = energyValue;
    }

    /// <inheritdoc />
    public void SetEnergyValueForChargingModeMinimum(EnergyValue energyValue)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
        
        _stateBufferIn.EnergyValueForChargingModeMinimum = energyValue;
    }
    
    /// <inheritdoc />
    public void Start()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        // First time assemble all layers
        if (ElectricalConsumers?.Count > 0 && _layerManagement != null)
        {
            _layerManagement.ElectricalConsumers = ElectricalConsumers;
        }

        // First time start monitoring
        _smartMeterTimeoutSupervisor.StartMonitoring();

        // Signal
        ActiveChargingModeChanged?.Invoke(_chargingModeFilter.ActiveChargingMode);

        // Set after the initial signal, so SetActiveChargingMode raises the event only from here
        // on.
        _isStarted = true;
    }

    #endregion

    #region Pv specific functions

    /// <summary>
    /// Setter for hybrid inverter power.
    /// </summary>
    /// <param name="power">Value in W.</param>
    public void SetHybridInverterPvPower(PowerValue power)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        // Like the other PV setters, this writes the input buffer outside the lock and takes
        // effect from the next snapshot.
        _stateBufferIn.HybridInverterPvAcPower = power;
    }

    /// <summary>
    /// Setter for battery inverter.
    /// </summary>
    /// <param name="power">Value in W.</param>
    public void SetBatteryDischargePower(PowerValue power)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        _stateBufferIn.BatteryInverterAcDischargePower = power;
    }

    /// <summary>
    /// Setter for battery soc.
    /// </summary>
    /// <param name="soc">Value in percent.</param>
    public void SetBatterySoc(PercentageValue soc)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        _stateBufferIn.BatterySoC = soc;
    }
    #endregion

    #region IDisposable

    /// <summary>
    /// Disposes the consumers only when called with disposing true; either way the object is marked
    /// disposed so the guarded methods throw afterwards.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (ElectricalConsumers != null)
            {
                foreach (var c in ElectricalConsumers)
                {
                    c?.Dispose();
                }
            }
        }

        _disposed = true;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // A second Dispose returns here, so the consumers are disposed once.
        if (_disposed)
        {
            return;
        }
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Uses the live measurement when available; otherwise assumes the setpoint on all three
    /// phases, or zero when interrupted. Example: a 16 A setpoint, not interrupted, gives 16/16/16
    /// A.
    /// </summary>
    private static ThreePhaseCurrent GetMeasuredCurrentForStaticLoadManagement(IElectricalConsumer c)
    {
        if (c.HasMeasuredCurrent)
        {
            return c.LiveMeasuredCurrent;
        }

        var current = c.IsInterrupted() ? CurrentValue.CurrentZero : c.SetpointCurrent;
        return new ThreePhaseCurrent(current, current, current);
    }

    /// <summary>
    /// Sums all consumers per phase starting from zero, so an empty list yields zero. Example:
    /// consumers giving 16/16/16 A and 10/0/0 A sum to 26/16/16 A.
    /// </summary>
    private ThreePhaseCurrent GetInputCurrentForStaticLoadManagement()
        => ElectricalConsumers.Aggregate(ThreePhaseCurrent.ThreePhaseCurrentZero,
            (current, c) => current + GetMeasuredCurrentForStaticLoadManagement(c));

    /// <summary>
    /// Runs on the thread pool from TriggerNextCalculationStepAsync. The reserved currents of all
    /// consumers are summed per phase, e.g. 6 A and 10 A on L1 give 16 A, and handed to measurement
    /// and control. Layers are reorganized on the snapshot before the first layer is triggered, and
    /// setpoints are calculated last, on the snapshot as layer management left it.
    /// </summary>
    private void Execute()
    {
        // Flood state buffer with software limitation
        var accumulatedSoftwareCurrentLimit = ElectricalConsumers.Aggregate(
            ThreePhaseCurrent.ThreePhaseCurrentZero,
            (last, c) => last + c.ReservedCurrent);

        // Reorganize layers
        _layerManagement.ReorganizeLayers(ref _stateBufferOut);

        // Start calculation
        _layerManagement.FirstLayer.Trigger();

        // Trigger electrical consumers to recalculate setpoint
        _measurementAndControl.TriggerCalculation(ref _stateBufferOut, accumulatedSoftwareCurrentLimit);
    }

    /// <summary>
    /// This method named OnSmartMeterStateChanged is an event handler which
    /// handles the smart meter life state change events. It maps the state
    /// to the smart meter timeout error and passes it on for error handling.
    /// </summary>
    private void OnSmartMeterStateChanged(SmartMeterState state)
    {
        // Only Dead counts as an active timeout; every other life state clears it.
        var loadManagementError = new LoadManagementError
        {
            SpecifiedErrorType = ErrorType.SmartMeterTimeout,
            SpecifiedErrorState = state == SmartMeterState.Dead ? ErrorState.Active : ErrorState.Inactive
        };

        HandleLoadManagementError(loadManagementError);
    }

    private void OnOverCurrentErrorStateChanged(ErrorState state)
    {
        var loadManagementError = new LoadManagementError
        {
            SpecifiedErrorType = ErrorType.OverCurrent,
            SpecifiedErrorState = state
        };
        HandleLoadManagementError(loadManagementError);
    }

    private void OnLoadImbalanceErrorStateChanged(ErrorState state)
    {
        var loadManagementError = new LoadManagementError
        {
            SpecifiedErrorType = ErrorType.LoadImbalanceExceeded,
            SpecifiedErrorState = state
        };
        HandleLoadManagementError(loadManagementError);
    }

    private void HandleLoadManagementError(LoadManagementError loadManagementError)
    {
        // The error reaches the emergency monitoring first; the callback is wrapped so that an
        // exception from a subscriber is logged and does not propagate into the supervisor that
        // reported the error.
        _emergencyInterruptionMonitoring.SignalLoadManagementError(loadManagementError);

        /* Avalanche-Block for all possible events! */
        try
        {
            OnErrorStateChanged?.Invoke(loadManagementError);
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed call {nameof(OnErrorStateChanged)}.", ex);
        }
    }

    /// <summary>
    /// This method named OnSmartMeterValueStateChanged is an event handler which
    /// handles the smart meter value state events at one place.
    /// Smart meter value state is influenced by the SmartMeterComplete property.
    /// This method changes the state of error for 'Missing smart meter values',
    /// because the 6 values (current and power) are really important for the
    /// load management (LM).
    /// </summary>
    private void OnSmartMeterValueStateChanged(SmartMeterValueState state)
    {
        try
        {
            // Missing values reach only the subscriber, not the emergency monitoring; an unknown
            // state throws inside the try and is only logged.
            var loadManagementError = state switch
            {
                SmartMeterValueState.Incomplete =>
                    new LoadManagementError
                    {
                        SpecifiedErrorType = ErrorType.SmartMeterValuesMissing,
                        SpecifiedErrorState = ErrorState.Active,
                    },
                SmartMeterValueState.Complete =>
                    new LoadManagementError
                    {
                        SpecifiedErrorType = ErrorType.SmartMeterValuesMissing,
                        SpecifiedErrorState = ErrorState.Inactive,
                    },
                _ => throw new ArgumentOutOfRangeException(nameof(state), state, null)
            };

            OnErrorStateChanged?.Invoke(loadManagementError);
        }
        catch (Exception e)
        {
            Logger.Error($"Failed call {nameof(OnSmartMeterValueStateChanged)}.", e);
        }
    }

    private async Task HandleEmergencyInterruption()
    {
        var emergencyInterruptionState = _emergencyInterruptionMonitoring.EmergencyInterruption();
        // Consumers are told only about changes, so repeated runs with the same state do nothing.
        if (emergencyInterruptionState == _lastEmergencyInterruptionState)
        {
            return;
        }

        // Only a first evaluation that is Interrupted logs at Info; every later change, and a
        // first state other than Interrupted, logs as a warning.
        ConditionalLog(_lastEmergencyInterruptionState == null 
                       && emergencyInterruptionState == InterruptionState.Interrupted,
            $"Emergency interruption state: {emergencyInterruptionState:G}");
        // Stored before the consumers are awaited, so a consumer that fails is not sent the same
        // state again on the next run.
        _lastEmergencyInterruptionState = emergencyInterruptionState;

        // All consumers are updated concurrently and the method completes when every one has.
        await Task.WhenAll(ElectricalConsumers.ConvertAll(
            consumer => consumer.SetEmergencyInterruption(emergencyInterruptionState)));
    }

    private static void ConditionalLog(bool isInfo, string message)
    {
        if (isInfo)
        {
            Logger.Info(message);
        }
        else
        {
            Logger.Warn(message);
        }
    }
    #endregion

    /// <summary>
    /// Step period constant; MaximumDischargePowerEstimator passes it to its DiscreteTimer.
    /// </summary>
    public static readonly TimeSpan DurationBetweenSteps = TimeSpan.FromSeconds(5);
}
