/*
 * Adapts one charge point to the load-management consumer interface by keeping three records: live
 * values, a snapshot, and pending commands. Event handlers from the charge point and its error
 * handler update the live record, each under a lock on the charge point object. Pull takes that
 * lock, decides readiness and copies the live record into a fresh snapshot, which is what the
 * public getters return. Public setters change the snapshot and queue a command, and Push later
 * sends only the queued values that differ from the live state. The expected cycle is therefore
 * Pull, then reads and writes through the properties, then Push.
 */
using ErrorHandler.Events;
using ErrorHandler.Interfaces;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Extensions;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using log4net;
using LoadManagementPv.Enums;
using LoadManagementPv.Extensions;
using LoadManagementPv.Interfaces;
using Schedulers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnitValues;

namespace LoadManagementPv;

/// <summary>
/// Owns event subscriptions on the charge point and its error handler for its whole lifetime;
/// Dispose must be called to remove them, and it mirrors the constructor's conditional
/// subscriptions.
/// </summary>
public class ElectricalConsumerChargepoint : IElectricalConsumer, IDisposable
{
    private readonly ILog _logger;

    // live board locked values
    private ReadData _liveData;

    // board world copy - values to be used in LoadManagement
    private CacheData _cachedData;

    // data to write to attributes
    private WriteData _write;

    private readonly IGridInterruptableChargePoint _chargePoint;
    private readonly IErrorHandlerChargePoint _errorHandlerChargePoint;
    private readonly IPhasesDetector _phasesDetector;

    /// <summary>
    /// Set when a phase current subscription throws; HasMeasuredCurrent then reports false, so
    /// callers can tell that the measured currents are only zero placeholders.
    /// </summary>
    private bool _setpointAsMeasuredCurrent;

    /// <summary>
    /// Last readiness text that was logged; Pull logs only when the text changes, so a state that
    /// persists across many cycles is logged once.
    /// </summary>
    private string _lastReadyStateDebug = "";

    public ElectricalConsumerChargepoint(SlotNumber slot, uint order, SelectablePhases maxNumberOfPhases,
        bool phaseSwitchingPossible, IGridInterruptableChargePoint chargePoint,
        IErrorHandlerChargePoint errorHandlerChargePoint,
        IPhasesDetector? phasesDetector = null, IDiscreteTimer? timer = null)
    {
        // The slot is part of the logger name, so messages from several charge points can be told
        // apart.
        _logger = LogManager.GetLogger($"{GetType().FullName}[{slot}]");

        Slot = slot;
        // An order of 0 means no explicit order was given; the slot is then offset by 1000, so
        // slot 3 gets order 1003.
        if (order > 0)
            Order = order;
        else
            Order = slot.Slot + 1000;

        MaxNumberOfPhases = maxNumberOfPhases;
        PhaseSwitchingPossible = phaseSwitchingPossible;

        _setpointAsMeasuredCurrent = false;

        _chargePoint = chargePoint;
        _errorHandlerChargePoint = errorHandlerChargePoint;

        // Without an injected detector a new PhasesDetector is used; the detector receives every
        // measured phase current and is reset whenever the charge point or the car disconnects.
        _phasesDetector = phasesDetector ?? new PhasesDetector();

        // The timer is handed to the live record, where it drives the delayed error flag; passing
        // null lets that record use its own default.
        _liveData = new ReadData(timer);
        _cachedData = new CacheData();
        _write = new WriteData();

        // Charge Point Events
        _chargePoint.ConnectedChanged += OnConnectedEvent;

        _chargePoint.CarConnectionChanged += OnCarConnectionEvent;

        _chargePoint.StatusChanged += OnChargePointStatusEvent;

        _chargePoint.InterruptionStateChanged += OnInterruptionStateEvent;
        _chargePoint.GridInterruption0AStateChanged += OnGridInterruptionStateEvent;

        _chargePoint.ChargingCurrentSetpointChanged += OnChargingCurrentSetpointEvent;

        // Each subscription is wrapped in an action so that TryConnectCurrentMeasurement can catch
        // a failure per phase and fall back to treating measurement as unavailable.
        Action connectL1 = () =>
            _chargePoint.ChargingCurrentL1Changed +=
                OnChargingCurrentL1Event;

        Action connectL2 = () =>
            _chargePoint.ChargingCurrentL2Changed += OnChargingCurrentL2Event;

        Action connectL3 = () =>
            _chargePoint.ChargingCurrentL3Changed += OnChargingCurrentL3Event;

        //go clockwise
        var chargePointPhaseSearch = new Dictionary<Phase, Action>
        {
            [Phase.L1] = () => TryConnectCurrentMeasurement("L1", connectL1),
            [Phase.L2] = () => TryConnectCurrentMeasurement("L2", connectL2),
            [Phase.L3] = () => TryConnectCurrentMeasurement("L3", connectL3),
        };

        //go clockwise
        //for reference:
        //Clock     = (0, 1, 2)
        //Clockwise = (1, 2, 0) apply (+1) % 3 +
        //CC        = (2, 0, 1) apply (+2) % 3 +
        var rotation = _chargePoint.GetPhaseRotation();
        // Maps the charger's logical phase to the house phase whose current event is subscribed.
        // With HouseL2AndChargerL1, a single-phase charger subscribes the L2 event and L3 and L1
        // are marked valid; any other rotation value maps each phase to itself.
        Dictionary<Phase, Phase> chargePointPhaseSearchOrder = rotation switch
        {
            PhaseRotation.HouseL2AndChargerL1 => new Dictionary<Phase, Phase>
            {
                [Phase.L1] = Phase.L2,
                [Phase.L2] = Phase.L3,
                [Phase.L3] = Phase.L1,
            },
            PhaseRotation.HouseL3AndChargerL1 => new Dictionary<Phase, Phase>
            {
                [Phase.L1] = Phase.L3,
                [Phase.L2] = Phase.L1,
                [Phase.L3] = Phase.L2,
            },
            _ => new Dictionary<Phase, Phase>
            {
                [Phase.L1] = Phase.L1,
                [Phase.L2] = Phase.L2,
                [Phase.L3] = Phase.L3
            }
        };

        // Only single- and three-phase maxima are accepted; any other value throws here, after the
        // earlier event subscriptions have already been made.
        switch (maxNumberOfPhases)
        {
            case SelectablePhases.SinglePhase:
                // A single-phase charger subscribes only the first phase in rotation order. The
                // other two phases will never report, so they are marked valid up front; otherwise
                // readiness, which needs all three flags true, could never be reached.
                chargePointPhaseSearch[chargePointPhaseSearchOrder[Phase.L1]]();

                //disable activity monitoring for other phases
                _liveData.MeasuredCurrentValid[chargePointPhaseSearchOrder[Phase.L2]] = true;
                _liveData.MeasuredCurrentValid[chargePointPhaseSearchOrder[Phase.L3]] = true;
                break;
            case SelectablePhases.ThreePhase:
                chargePointPhaseSearch[chargePointPhaseSearchOrder[Phase.L1]]();
                chargePointPhaseSearch[chargePointPhaseSearchOrder[Phase.L2]]();
                chargePointPhaseSearch[chargePointPhaseSearchOrder[Phase.L3]]();
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(maxNumberOfPhases), maxNumberOfPhases, null);
        }
        
        // If the session energy event cannot be subscribed, the energy stays at zero for the life
        // of the object.
        try
        {
            _chargePoint.EnergyConsumptionLastChargeChanged += OnChargedEnergySessionEvent;
        }
        catch (Exception)
        {
            _liveData.ChargedEnergySession = EnergyValue.EnergyZero;    
        }

        // The phase-count event is subscribed only for switchable chargers. Fixed chargers instead
        // derive their phase state from MaxNumberOfPhases in Pull.
        if (PhaseSwitchingPossible)
            _chargePoint.NumberOfPhasesChanged += OnNumberOfPhasesChargePointEvent;

        _chargePoint.LoadManagementInterruptionStateChanged += OnLoadManagementInterruptionStateEvent;
        _chargePoint.LoadManagementEmergencyInterruptionStateChanged += OnLoadManagementEmergencyInterruptionStateEvent;

        _errorHandlerChargePoint.ErrorCurrentlyActiveChanged += OnChargePointErrorEvent;
    }

    private void OnConnectedEvent(object? sender, ConnectedEventArgs chargepointConnection)
    {
        // All handlers lock on the charge point instance, the same lock Pull uses, so a snapshot
        // never sees a half-applied update.
        lock (_chargePoint)
        {
            _liveData.ChargepointConnected = chargepointConnection.IsConnected;
            // A lost connection to the charge point resets phase detection, so stale per-phase
            // currents do not carry over into a later session.
            if (!chargepointConnection.IsConnected)
            {
                _phasesDetector.Reset();
            }
        }
    }

    private void OnCarConnectionEvent(object? sender, CarConnectionEventArgs carConnection)
    {
        lock (_chargePoint)
        {
            _liveData.CarConnected = carConnection.IsConnected;
            if (!carConnection.IsConnected)
            {
                _phasesDetector.Reset();
            }
        }
    }

    private void OnChargePointStatusEvent(object? sender, StatusEventArgs args)
    {
        lock (_chargePoint)
        {
            _liveData.ChargePointStatus = args.Value;
        }
    }

    private void OnInterruptionStateEvent(object? sender, InterruptionStateEventArgs args)
    {
        lock (_chargePoint)
        {
            _liveData.KnxInterrupted = args.IsInterrupted;
        }
    }

    private void OnGridInterruptionStateEvent(object? sender, InterruptionStateEventArgs args)
    {
        lock (_chargePoint)
        {
            _liveData.GridInterrupted = args.IsInterrupted;
        }
    }

    private void OnChargingCurrentSetpointEvent(object? sender, CurrentEventArgs args)
    {
        lock (_chargePoint)
        {
            _liveData.SetpointCurrent = args.Value;
        }
    }

    /// <summary>
    /// Checks if the measured current from the event is valid. If it is not, we log an error and set it to zero.
    /// </summary>
    private CurrentValue CheckMeasuredCurrent(CurrentEventArgs args, Phase phase)
    {
        var measuredCurrent = args.Value;
        // Null or NaN readings are replaced with zero so arithmetic downstream stays finite. The
        // phase is then marked invalid, which blocks readiness until a valid reading for that
        // phase arrives.
        if (measuredCurrent == null || measuredCurrent.IsNaN)
        {
            measuredCurrent = CurrentValue.CurrentZero;
            _liveData.MeasuredCurrentValid[phase] = false;
            _errorHandlerChargePoint.SetLoadManagementInvalidCurrentError();
        }
        else
        {
            _liveData.MeasuredCurrentValid[phase] = true;
            // The error is cleared only once every phase is valid. If L2 reads NaN, the error is
            // set; a later valid L2 reading leaves it set while L3 is still invalid.
            if (_liveData.MeasuredCurrentValid.All(v => v.Value))
            {
                _errorHandlerChargePoint.UnsetLoadManagementInvalidCurrentError();
            }
        }
        return measuredCurrent;
    }

    private void OnChargingCurrentL1Event(object? sender, CurrentEventArgs args)
    {
        lock (_chargePoint)
        {
            var measuredCurrent = CheckMeasuredCurrent(args, Phase.L1);
            // The same checked value goes to both the live record and the phase detector, so the
            // detector never sees NaN.
            _liveData.MeasuredCurrentL1 = measuredCurrent;
            _phasesDetector.CurrentL1 = measuredCurrent;
        }
    }

    private void OnChargingCurrentL2Event(object? sender, CurrentEventArgs args)
    {
        lock (_chargePoint)
        {
            var measuredCurrent = CheckMeasuredCurrent(args, Phase.L2);
            _liveData.MeasuredCurrentL2 = measuredCurrent;
            _phasesDetector.CurrentL2 = measuredCurrent;
        }
    }

    private void OnChargingCurrentL3Event(object? sender, CurrentEventArgs args)
    {
        lock (_chargePoint)
        {
            var measuredCurrent = CheckMeasuredCurrent(args, Phase.L3);
            _liveData.MeasuredCurrentL3 = measuredCurrent;
            _phasesDetector.CurrentL3 = measuredCurrent;
        }
    }

    private void OnChargedEnergySessionEvent(object? sender, EnergyEventArgs args)
    {
        lock (_chargePoint)
        {
            _liveData.ChargedEnergySession = args.Value;
        }
    }

    private void OnNumberOfPhasesChargePointEvent(object? sender, NumberOfSelectablePhasesEventArgs args)
    {
        lock (_chargePoint)
        {
            _liveData.NumberOfPhasesChargePoint = args.Value;
        }
    }

    private void OnLoadManagementInterruptionStateEvent(object? sender, InterruptionStateEventArgs args)
    {
        lock (_chargePoint)
        {
            _liveData.LmInterruption = args.Value;
        }
    }

    private void OnLoadManagementEmergencyInterruptionStateEvent(object? sender, InterruptionStateEventArgs args)
    {
        lock (_chargePoint)
        {
            _liveData.LmEmergencyInterruption = args.Value;
        }
    }

    private void OnChargePointErrorEvent(object? sender, ErrorCurrentlyActiveEventArgs args)
    {
        lock (_chargePoint)
        {
            _liveData.ErrorActive = args.IsActive;
        }
    }

    /// <summary>
    /// Writes pending commands to the board
    /// </summary>
    public async Task Push()
    {
        // The writes are started together and awaited once at the end, so the three commands can
        // run concurrently.
        var writeTasks = new List<Task>();
        //set current
        if (_write.SetpointCurrent is not null && _write.SetpointCurrent != _liveData.SetpointCurrent
                                               && _liveData.ChargepointConnected)
        {
            writeTasks.Add(_chargePoint.SetChargingCurrentSetpoint(_write.SetpointCurrent));
        }

        // The pending setpoint is cleared even when no write was sent, for example while the
        // charge point is disconnected. A value that was skipped is not retried unless the setter
        // is called again.
        _write.SetpointCurrent = null;

        //set LM
        if (_write.LmInterruption is not null && _liveData.LmInterruption is not null &&
            _write.LmInterruption.Value != _liveData.LmInterruption)
        {
            writeTasks.Add(_chargePoint.SwitchLoadManagementInterruptionState(_write.LmInterruption.Value));
        }

        // An interruption change is sent only after the live interruption state has been reported
        // at least once. Until then a queued value is discarded.
        _write.LmInterruption = null;

        //set phases
        var liveNumberOfPhasesWallbox = _liveData.NumberOfPhasesChargePoint.AssumeSwitchingAsCompleted();

        // The phase comparison uses the live state after AssumeSwitchingAsCompleted, and a write
        // needs a switchable charger that is currently connected.
        if (PhaseSwitchingPossible && _write.NumberOfPhasesConsumer is not null
                                   && _write.NumberOfPhasesConsumer != liveNumberOfPhasesWallbox
                                   && _liveData.ChargepointConnected)
        {
            var value = _write.NumberOfPhasesConsumer.Value;
            writeTasks.Add(_chargePoint.SwitchNumberOfPhases(value));
        }

        _write.NumberOfPhasesConsumer = null;

        // ConfigureAwait(false) lets the continuation run on any thread; nothing after the await
        // touches shared state.
        await Task.WhenAll(writeTasks).ConfigureAwait(false);
    }

    private static bool GetIsReadyState(ReadData liveData)
    {
        // Readiness needs every listed condition plus valid currents on all three phases. The
        // emergency state must equal NotInterrupted exactly, so a value not yet reported (null)
        // means not ready. The load-management interruption itself is not part of this check.
        if (liveData.CarConnected
            && !liveData.KnxInterrupted // no service button
            && !liveData.GridInterrupted
            && liveData.ChargepointConnected
            && !liveData.ErrorActive
            && liveData.LmEmergencyInterruption == InterruptionState.NotInterrupted)
        {
            // all values should be valid -> not NaN
            return liveData.MeasuredCurrentValid.All(v => v.Value);
        }

        return false;
    }

    private static string ReadyStateDebugString(ReadData liveData)
    {
        if (GetIsReadyState(liveData))
            return "IsReady";

        // A lost charge point connection is reported alone, because the other live values are not
        // meaningful without it.
        if (!liveData.ChargepointConnected)
            return $"Not Ready because: ChargePoint not connected";

        // AppendWithAnd is given each condition with its reason text, and the prefix is inserted
        // in front after all reasons have been appended.
        return new StringBuilder()
            .AppendWithAnd(!liveData.CarConnected, "no Car connected")
            .AppendWithAnd(liveData.KnxInterrupted, "interrupted by KNX")
            .AppendWithAnd(liveData.GridInterrupted, "interrupted by Grid")
            .AppendWithAnd(liveData.LmEmergencyInterruption == InterruptionState.Interrupted, "interrupted by emergency")
            .AppendWithAnd(liveData.ErrorActive, "an Error was active for 25s")
            .AppendWithAnd(!liveData.MeasuredCurrentValid.All(v => v.Value), "not all needed measured currents are valid")
            .Insert(0, "Not Ready because: ")
            .ToString();
    }

    /// <summary>
    /// Reads the live values into the cache
    /// </summary>
    public void Pull()
    {
        lock (_chargePoint)
        {
            // Advances the delayed error flag before readiness is evaluated, so the value checked
            // in this Pull is current.
            _liveData.Trigger();

            // The readiness from the previous snapshot, needed below to tell an ongoing session
            // from a new start.
            var oldIsReady = _cachedData.IsReady;

            var isReady = GetIsReadyState(_liveData);

            var readyStateDebug = ReadyStateDebugString(_liveData);
            
            // During a peak event a ready charger stays ready only if it was already ready and is
            // interrupted neither by load management nor by emergency. A charger that just became
            // ready while oldIsReady is false is blocked, while one already charging keeps running
            // so it can be shut down smoothly.
            if (_liveData.PeakConsumer && isReady)
            {
                //only directly affect ready state down the line in LoadManagementAttributes. Everything else still needs to work to have a smooth shutdown
                if (!(oldIsReady && _liveData.LmInterruption != InterruptionState.Interrupted &&
                      _liveData.LmEmergencyInterruption != InterruptionState.Interrupted))
                {
                    isReady = false;
                    readyStateDebug = "NotReady because: blocked by PeakConsumer event.";
                }
            }
            
            // This is true only on the first Pull that sees the car connected after the previous
            // snapshot saw none.
            NewCarConnected = _liveData.CarConnected && !_cachedData.CarConnected;

            // The charge point's limits are read at snapshot time; below they are either copied or
            // collapsed to the minimum.
            var currentLimits = _chargePoint.LoadCurrentLimits;

            //update Phases Car for consumers with a fixed number of phases
            var liveNumberOfPhasesWallbox =
                PhaseSwitchingPossible ? _liveData.NumberOfPhasesChargePoint :
                    MaxNumberOfPhases == SelectablePhases.SinglePhase ? SelectablePhasesState.SinglePhase : SelectablePhasesState.ThreePhase;

            // The limits collapse to the minimum during a peak event and while the charger is
            // suspended (no load), as the comment below explains.
            var assumeZeroCurrent = _liveData.PeakConsumer || _liveData.ChargePointStatus == ChargePointStatus.Suspended ||
                                     _liveData.ChargePointStatus == ChargePointStatus.SuspendedEV ||
                                     _liveData.ChargePointStatus == ChargePointStatus.SuspendedEVSE;
            // A new snapshot replaces the old one as a whole. Setter changes made since the last
            // Pull are therefore overwritten with live values, so pending writes must be sent by
            // Push before this runs.
            _cachedData = new CacheData
            {
                /*
                 * Only for deciding which value to give to the loadmanagement.
                 * In No-Load state the loadmanagement needs the min. load, even if the charging current is 0A.
                 * This is because otherwise the loadmanagement would decide that it can occupy the current for other consumers,
                 * but the charge point does not actively load until it receives the next goto-request. If this request then fills the line,
                 * then the current would exceed the maximum because in fact the EV is charging.
                 */
                CurrentLimits = assumeZeroCurrent
                    ? new CurrentLimits(currentLimits.Min, currentLimits.Min)
                    : new CurrentLimits(currentLimits),

                 /*
                  * Only reflects the current set by us. This prevents load management reloading themselves.
                  */
                SetpointCurrent = _liveData.SetpointCurrent,

                OldSetpointCurrent = _liveData.SetpointCurrent,

                /*
                 * Only use the measured current to correct the budget to a safe margin.
                 */
                MeasuredCurrent =
                    new ThreePhaseCurrent(_liveData.MeasuredCurrentL1,
                        _liveData.MeasuredCurrentL2,
                        _liveData.MeasuredCurrentL3),

                ChargedEnergySession = _liveData.ChargedEnergySession,

                NumberOfPhasesConsumer = liveNumberOfPhasesWallbox,

                NumberOfPhasesCar = liveNumberOfPhasesWallbox switch
                {
                    SelectablePhasesState.SinglePhase => NumberOfPhases.P1,
                    SelectablePhasesState.Switching => NumberOfPhases.P1,
                    _ => _phasesDetector.Phases
                },

                IsReady = isReady,
            
                CarConnected = _liveData.CarConnected,

                LmInterruption = _liveData.LmInterruption,
                OldLmInterruption = _liveData.LmInterruption,

                LmEmergencyInterruption = _liveData.LmEmergencyInterruption,

                PeakConsumer = _liveData.PeakConsumer
            };

            // Logs only transitions of the readiness text, which includes a peak-event block.
            if(_lastReadyStateDebug != readyStateDebug)
            {
                _logger.Info(readyStateDebug);
                _lastReadyStateDebug = readyStateDebug;
            }
        }
    }

    /// <summary>
    /// Tries to subscribe to the measured current of one phase. If that fails, the current is assumed to be always zero
    /// and all measured currents are treated as valid.
    /// </summary>
    private void TryConnectCurrentMeasurement(string name, Action connect)
    {
        try
        {
            connect();
        }
        catch (Exception)
        {
            _logger.Warn($"No measurement for current {name} available. Assuming always Zero.");

            // One failed phase is enough to switch the whole consumer to setpoint-based operation.
            _setpointAsMeasuredCurrent = true;

            // Every validity flag is forced true, so a missing measurement on any phase does not
            // block readiness.
            _liveData.MeasuredCurrentValid.Keys.ForEach(
                k => _liveData.MeasuredCurrentValid[k] = true);
        }
    }

    public SlotNumber Slot { get; }

    public uint Order { get; }

    public PhaseRotation PhaseRotation => _chargePoint.GetPhaseRotation();

    public SelectablePhases MaxNumberOfPhases { get; }

    /// <summary>
    /// True if we have one/three phases, but the phases are switchable -> Wallbox with dynamic number of phases
    /// </summary>
    public bool PhaseSwitchingPossible { get; }

    public CurrentLimits CurrentLimits => _cachedData.CurrentLimits;

    /// <summary>
    /// The setpointCurrent for the wallbox
    /// </summary>
    public CurrentValue SetpointCurrent
    {
        get => _cachedData.SetpointCurrent;
        set
        {
            // Writing the snapshot as well as the command buffer lets later reads in the same
            // cycle see the new value before Push and the next Pull.
            _cachedData.SetpointCurrent = value;
            _write.SetpointCurrent = value;
        }
    }
    
    /// <summary>
    /// Keeps the setpoint as it was at the last Pull, so it differs from SetpointCurrent after the
    /// setter has been used in the current cycle.
    /// </summary>
    public CurrentValue OldSetpointCurrent => _cachedData.OldSetpointCurrent;

    public bool HasMeasuredCurrent => !_setpointAsMeasuredCurrent;


    public ThreePhaseCurrent MeasuredCurrent => _cachedData.MeasuredCurrent;

    /// <summary>
    /// Built from the live record at call time rather than from the snapshot, so it can differ from
    /// MeasuredCurrent between pulls.
    /// </summary>
    public ThreePhaseCurrent LiveMeasuredCurrent => new ThreePhaseCurrent(_liveData.MeasuredCurrentL1, _liveData.MeasuredCurrentL2, _liveData.MeasuredCurrentL3);

    public EnergyValue ChargedEnergySession => _cachedData.ChargedEnergySession;

    /// <summary>
    /// The number of phases on which the wallbox operates (one or three).
    /// </summary>
    public SelectablePhasesState NumberOfPhasesConsumer
    {
        get => _cachedData.NumberOfPhasesConsumer;
        set
        {
            // Only definite single or three-phase states are accepted, because the command type
            // has no value for switching or unknown.
            if (value is SelectablePhasesState.Switching or SelectablePhasesState.Unknown)
                throw new ArgumentException($"NumberOfPhasesConsumer can't be set to {value}");
            
            _cachedData.NumberOfPhasesConsumer = value;
            // A ThreePhase state becomes the ThreePhase command; Push sends it only to switchable,
            // connected chargers whose live state differs.
            _write.NumberOfPhasesConsumer = value == SelectablePhasesState.SinglePhase
                ? SelectablePhases.SinglePhase
                : SelectablePhases.ThreePhase;
        }
    }

    public NumberOfPhases NumberOfPhasesCar => _cachedData.NumberOfPhasesCar;

    public bool IsReady => _cachedData.IsReady;

    /// <summary>
    /// LM Interruption 
    /// </summary>
    public InterruptionState Interruption
    {
        // Before any interruption event has arrived, the stored value is null and the enum's
        // default value is returned.
        get => _cachedData.LmInterruption.GetValueOrDefault();
        set
        {
            _cachedData.LmInterruption = value;
            _write.LmInterruption = value;
        }
    }
    
    /// <summary>
    /// Like OldSetpointCurrent, this keeps the interruption state from the last Pull, while
    /// Interruption reflects the setter.
    /// </summary>
    public InterruptionState OldInterruption => _cachedData.OldLmInterruption.GetValueOrDefault();
    
    public InterruptionState EmergencyInterruption => _cachedData.LmEmergencyInterruption.GetValueOrDefault();

    public async Task SetEmergencyInterruption(InterruptionState state)
    {
        // Unlike the other commands this is sent at once, not queued for Push. The snapshot
        // reflects the change only after the charge point raises its event and the next Pull runs.
        await _chargePoint.SwitchLoadManagementEmergencyInterruptionState(state);
    }

    public bool NewCarConnected { get; private set; }
    
    public void PeakConsumer(bool active)
    {
        lock (_chargePoint)
        {
            // Takes effect at the next Pull, where it can block readiness and collapse the current
            // limits to their minimum.
            _liveData.PeakConsumer = active;
        }
    }
    
    public void Dispose()
    {
        _chargePoint.ConnectedChanged -= OnConnectedEvent;

        _chargePoint.CarConnectionChanged -= OnCarConnectionEvent;

        _chargePoint.StatusChanged -= OnChargePointStatusEvent;

        _chargePoint.InterruptionStateChanged -= OnInterruptionStateEvent;
        _chargePoint.GridInterruption0AStateChanged -= OnGridInterruptionStateEvent;

        _chargePoint.ChargingCurrentSetpointChanged -= OnChargingCurrentSetpointEvent;

        try
        {
            _chargePoint.ChargingCurrentL1Changed -= OnChargingCurrentL1Event;
        }
        catch (Exception)
        {
            // Ignored
        }

        // A single-phase charger on a rotated phase subscribed L2 or L3, so every phase is
        // removed; removing a handler that was never added does nothing.
        try
        {
            _chargePoint.ChargingCurrentL2Changed -= OnChargingCurrentL2Event;
        }
        catch (Exception)
        {
            // Ignored
        }

        try
        {
            _chargePoint.ChargingCurrentL3Changed -= OnChargingCurrentL3Event;
        }
        catch (Exception)
        {
            // Ignored
        }
        
        try
        {
            _chargePoint.EnergyConsumptionLastChargeChanged -= OnChargedEnergySessionEvent;
        }
        catch (Exception)
        {
            // Ignored
        }
        

        // Mirrors the constructor condition, so the phase-count handler is removed only where it
        // was added.
        if (PhaseSwitchingPossible)
            _chargePoint.NumberOfPhasesChanged -= OnNumberOfPhasesChargePointEvent;

        _chargePoint.LoadManagementInterruptionStateChanged -= OnLoadManagementInterruptionStateEvent;
        _chargePoint.LoadManagementEmergencyInterruptionStateChanged -= OnLoadManagementEmergencyInterruptionStateEvent;

        _errorHandlerChargePoint.ErrorCurrentlyActiveChanged -= OnChargePointErrorEvent;
    }

    /// <summary>
    /// Holds live data read from the board, locked by the charge point.
    /// </summary>
    private struct ReadData
    {
        /// <summary>
        /// A struct whose only reference fields are the validity dictionary and the delayed error
        /// value. Updates through _liveData change the field in place, and the dictionary entries
        /// are shared by any copy of the struct.
        /// </summary>
        public ReadData(IDiscreteTimer? timer = null)
        {
            // The error flag passes through a DelayedValue with a 25-second span, matching the
            // readiness text about an error active for 25 seconds.
            _errorActive =
                new DelayedValue<bool>(TimeSpan.FromSeconds(25), false, value => value, timer);
            
            SetpointCurrent = null;

            MeasuredCurrentL1 = CurrentValue.CurrentZero;
            MeasuredCurrentL2 = CurrentValue.CurrentZero;
            MeasuredCurrentL3 = CurrentValue.CurrentZero;
            
            // All phases start invalid, so readiness needs a valid reading from each subscribed
            // phase, or the constructor or the fallback marking phases valid.
            MeasuredCurrentValid = new Dictionary<Phase, bool>
            {
                [Phase.L1] = false,
                [Phase.L2] = false,
                [Phase.L3] = false,
            };

            ChargedEnergySession = EnergyValue.EnergyZero;

            // Switchable chargers start in the three-phase state until the charge point reports
            // its phase count.
            NumberOfPhasesChargePoint = SelectablePhasesState.ThreePhase;

            ChargepointConnected = false;

            // Starts interrupted, so the charger is not ready until the charge point reports
            // otherwise.
            KnxInterrupted = true;
            GridInterrupted = false;

            CarConnected = false;

            ChargePointStatus = default;

            // Null means the state has not been reported yet. Push will not send an interruption
            // command, and readiness stays false, until the states are known.
            LmInterruption = null;
            LmEmergencyInterruption = null;
            PeakConsumer = false;
        }
        
        public CurrentValue? SetpointCurrent { get; set; }

        public CurrentValue MeasuredCurrentL1 { get; set; }
        public CurrentValue MeasuredCurrentL2 { get; set; }
        public CurrentValue MeasuredCurrentL3 { get; set; }
        
        /// <summary>
        /// Has no setter; entries are changed in place by the current handlers and the fallback in
        /// TryConnectCurrentMeasurement.
        /// </summary>
        public Dictionary<Phase, bool> MeasuredCurrentValid { get; }

        public EnergyValue ChargedEnergySession { get; set; }

        public SelectablePhasesState NumberOfPhasesChargePoint { get; set; }
        
        public bool ChargepointConnected { get; set; }

        public bool KnxInterrupted { get; set; }
        public bool GridInterrupted { get; set; }

        public bool CarConnected { get; set; }

        public ChargePointStatus ChargePointStatus { get; set; }

        /// <summary>
        /// Reads and writes go through the delayed value, so the flag seen by readiness can differ
        /// from the last written value.
        /// </summary>
        private readonly DelayedValue<bool> _errorActive;
        public bool ErrorActive
        {
            get => _errorActive.Value;
            set => _errorActive.Value = value;
        }

        /// <summary>
        /// Called once per Pull under the charge point lock.
        /// </summary>
        public void Trigger()
        {
            _errorActive.Trigger();
        }

        public InterruptionState? LmInterruption { get; set; }
        
        public InterruptionState? LmEmergencyInterruption { get; set; }

        public bool PeakConsumer { get; set; }
    }


    /// <summary>
    /// Holds the data that the outside world interfaces with.
    /// </summary>
    private struct CacheData
    {
        // current limits for requests
        public CurrentLimits CurrentLimits { get; init; }

        
        /// <summary>
        /// setpointCurrent to charge point
        /// </summary>
        public CurrentValue? SetpointCurrent { get; set; }

        // setpointCurrent in the last adjustment
        public CurrentValue? OldSetpointCurrent { get; init; }


        // measured current of three phases
        public ThreePhaseCurrent MeasuredCurrent { get; init; }


        // measured charged energy
        public EnergyValue ChargedEnergySession { get; init; }


        // number of phases (1 or 3) charging the car
        public SelectablePhasesState NumberOfPhasesConsumer { get; set; }

        // number of phases (1, 2 or 3) that the car claims to support
        public NumberOfPhases NumberOfPhasesCar { get; init; }


        // charge point is ready to charge
        public bool IsReady { get; init; }

        public bool CarConnected { get; init; }

        /// <summary>
        /// Properties with setters here are the ones changed between pulls through the public
        /// setters; the init-only ones change only when Pull replaces the snapshot.
        /// </summary>
        public InterruptionState? LmInterruption { get; set; }

        public InterruptionState? OldLmInterruption { get; set; }

        public InterruptionState? LmEmergencyInterruption { get; init; }

        public bool PeakConsumer { get; set; }
    }

    /// <summary>
    /// Holds data that will be written to wallbox by Push()
    /// </summary>
    private struct WriteData
    {
        /// <summary>
        /// A null field means nothing is pending; Push sends what is set and clears all three
        /// fields.
        /// </summary>
        public CurrentValue? SetpointCurrent;
        public SelectablePhases? NumberOfPhasesConsumer;
        public InterruptionState? LmInterruption;
    }
}
