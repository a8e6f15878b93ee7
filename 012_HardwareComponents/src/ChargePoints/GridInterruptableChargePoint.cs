/*
 * Wraps one charge point and adds the distribution system operator's grid interruption on top of
 * it. SwitchGridInterruptionState stores the new state, turns it into a grid current limit on the
 * wrapped charge point (none, 0 A or 6 A), and then raises GridInterruption0AStateChanged.
 * LoadCurrentLimits reads the same stored state to narrow the limits load management may use.
 * StartConnecting raises that event before the wrapped charge point starts connecting, so
 * subscribers get the initial state first. Every other member, events included, forwards unchanged
 * to the wrapped charge point.
 */
using System;
using System.Threading.Tasks;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using log4net;
using ModbusCommunicationManager.Interfaces;
using UnitValues;

namespace HardwareComponents.ChargePoints
{
    /// <summary>
    /// Adds the distribution system operator's interruption to a charge point: while interrupted it
    /// either stops charging (0 A) or continues at 6 A at most, as configured.
    /// </summary>
    public class GridInterruptableChargePoint : IGridInterruptableChargePoint
    {
        /// <summary>
        /// The cap for the _6A_ContinueCharging type; it is used both as the grid limit sent to the
        /// wrapped charge point and as the upper bound of LoadCurrentLimits.
        /// </summary>
        private static readonly CurrentValue ContinueChargingCurrent = new Ampere(6);
        /// <summary>
        /// Static, so every wrapper shares one logger, and its name carries no slot number.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(GridInterruptableChargePoint).FullName!);

        /// <summary>
        /// Receives every forwarded call and event subscription, and is disposed with this wrapper.
        /// </summary>
        private readonly IChargePoint _chargePoint;
        /// <summary>
        /// Fixed at construction; it decides between 0 A and 6 A while interrupted, and whether the
        /// 0 A event reports an interruption.
        /// </summary>
        private readonly GridInterruptionType _gridInterruption;
        /// <summary>
        /// When false, LoadCurrentLimits never changes and the 6 A cap reaches the station only
        /// through SetGridCurrentLimit.
        /// </summary>
        private readonly bool _loadManagementEnabled;
        /// <summary>
        /// Starts as NotInterrupted. Until SwitchGridInterruptionState is first called,
        /// LoadCurrentLimits passes through unchanged and StartConnecting reports NotInterrupted.
        /// </summary>
        private InterruptionState _gridState = InterruptionState.NotInterrupted;

        public GridInterruptableChargePoint(IChargePoint chargePoint, GridInterruptionType gridInterruption,
                                             bool loadManagementEnabled)
        {
            _chargePoint = chargePoint;
            _gridInterruption = gridInterruption;
            _loadManagementEnabled = loadManagementEnabled;
        }

        /// <summary>
        /// Reports Interrupted only for a grid interruption of type NoCharging. With the 6 A type
        /// it always reports NotInterrupted, because charging continues.
        /// </summary>
        public event EventHandler<InterruptionStateEventArgs>? GridInterruption0AStateChanged;

        /// <summary>
        /// Stops charging (0 A) or caps it at 6 A. With load management the cap also narrows the
        /// limits it may use; without it, the cap acts on the station alone.
        /// </summary>
        public async Task SwitchGridInterruptionState(InterruptionState state)
        {
            // Stored before the await, so LoadCurrentLimits already reflects the new state while
            // the limit is being written. If SetGridCurrentLimit throws, the state stays changed
            // but no event is raised.
            _gridState = state;
            var interrupted = state == InterruptionState.Interrupted;
            Logger.Info($"Grid interruption {state}, type {_gridInterruption}.");
            // Traced: NotInterrupted passes null, so no grid limit; Interrupted with NoCharging
            // passes 0 A; Interrupted with _6A_ContinueCharging passes 6 A.
            await _chargePoint.SetGridCurrentLimit(!interrupted ? null
                : _gridInterruption == GridInterruptionType.NoCharging ? CurrentValue.CurrentZero : ContinueChargingCurrent);
            // Raised only after the limit has been handed to the wrapped charge point. It is
            // raised on every call, even when the state repeats.
            RaiseGridInterruption0AState();
        }

        /// <summary>
        /// Changes the limits only when load management is on, the grid is interrupted and the type
        /// is 6 A. Wrapped limits of [8 A, 32 A] become [6 A, 6 A]; [0 A, 16 A] become [0 A, 6 A].
        /// In every other case, including a NoCharging interruption, the wrapped limits come back
        /// unchanged. Each read while capped builds a new instance.
        /// </summary>
        public CurrentLimits LoadCurrentLimits
            => _loadManagementEnabled && _gridState == InterruptionState.Interrupted
               && _gridInterruption == GridInterruptionType._6A_ContinueCharging
                ? new CurrentLimits(CurrentValue.Min(_chargePoint.LoadCurrentLimits.Min, ContinueChargingCurrent), ContinueChargingCurrent)
                : _chargePoint.LoadCurrentLimits;

        public void StartConnecting()
        {
            // Raised before connecting starts, so listeners know the grid state before the wrapped
            // charge point reports anything.
            RaiseGridInterruption0AState();
            _chargePoint.StartConnecting();
        }

        /// <summary>
        /// Derives the reported state afresh from _gridState and _gridInterruption each time; it
        /// does not compare with the last value sent.
        /// </summary>
        private void RaiseGridInterruption0AState()
            => GridInterruption0AStateChanged?.Invoke(this, new InterruptionStateEventArgs(
                   _gridState == InterruptionState.Interrupted && _gridInterruption == GridInterruptionType.NoCharging
                       ? InterruptionState.Interrupted : InterruptionState.NotInterrupted));

        /// <summary>
        /// An explicit interface member, so the limit goes straight to the wrapped charge point and
        /// _gridState is neither read nor changed. A call through IChargePoint therefore skips the
        /// interruption logic.
        /// </summary>
        Task IChargePoint.SetGridCurrentLimit(CurrentValue? limit) => _chargePoint.SetGridCurrentLimit(limit);

        /// <summary>
        /// Each event's add and remove register the handler on the wrapped charge point itself, so
        /// the sender a handler receives is whatever the wrapped charge point passes.
        /// </summary>
        public event EventHandler<ConnectedEventArgs> ConnectedChanged { add => _chargePoint.ConnectedChanged += value; remove => _chargePoint.ConnectedChanged -= value; }
        public event EventHandler<StatusEventArgs> StatusChanged { add => _chargePoint.StatusChanged += value; remove => _chargePoint.StatusChanged -= value; }
        public event EventHandler<CarConnectionEventArgs> CarConnectionChanged { add => _chargePoint.CarConnectionChanged += value; remove => _chargePoint.CarConnectionChanged -= value; }
        public event EventHandler<ValueEventArgs<ChargingState>> ChargingStateChanged { add => _chargePoint.ChargingStateChanged += value; remove => _chargePoint.ChargingStateChanged -= value; }
        public event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged { add => _chargePoint.ChargingCompletedStateChanged += value; remove => _chargePoint.ChargingCompletedStateChanged -= value; }
        public event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged { add => _chargePoint.InterruptionStateChanged += value; remove => _chargePoint.InterruptionStateChanged -= value; }
        public event EventHandler<InterruptionStateEventArgs> LoadManagementInterruptionStateChanged { add => _chargePoint.LoadManagementInterruptionStateChanged += value; remove => _chargePoint.LoadManagementInterruptionStateChanged -= value; }
        public event EventHandler<InterruptionStateEventArgs> LoadManagementEmergencyInterruptionStateChanged { add => _chargePoint.LoadManagementEmergencyInterruptionStateChanged += value; remove => _chargePoint.LoadManagementEmergencyInterruptionStateChanged -= value; }
        public event EventHandler<ValueEventArgs<TemperatureWarning>> TemperatureWarningChanged { add => _chargePoint.TemperatureWarningChanged += value; remove => _chargePoint.TemperatureWarningChanged -= value; }
        public event EventHandler<ValueEventArgs<TemperatureValue>> InternalTemperatureChanged { add => _chargePoint.InternalTemperatureChanged += value; remove => _chargePoint.InternalTemperatureChanged -= value; }
        public event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged { add => _chargePoint.ChargingCurrentSetpointChanged += value; remove => _chargePoint.ChargingCurrentSetpointChanged -= value; }
        public event EventHandler<ValueEventArgs<TimeSpan>> TimeStampStartChargingChanged { add => _chargePoint.TimeStampStartChargingChanged += value; remove => _chargePoint.TimeStampStartChargingChanged -= value; }
        public event EventHandler<ValueEventArgs<TimeSpan>> TimeStampEndChargingChanged { add => _chargePoint.TimeStampEndChargingChanged += value; remove => _chargePoint.TimeStampEndChargingChanged -= value; }
        public event EventHandler<ValueEventArgs<TimeSpan>> LastChargingDurationChanged { add => _chargePoint.LastChargingDurationChanged += value; remove => _chargePoint.LastChargingDurationChanged -= value; }
        public event EventHandler<ValueEventArgs<string>> CarIDChanged { add => _chargePoint.CarIDChanged += value; remove => _chargePoint.CarIDChanged -= value; }
        public event EventHandler<ValueEventArgs<string>> RFIDTagChanged { add => _chargePoint.RFIDTagChanged += value; remove => _chargePoint.RFIDTagChanged -= value; }
        public event EventHandler<SerialNumberEventArgs> SerialNumberChanged { add => _chargePoint.SerialNumberChanged += value; remove => _chargePoint.SerialNumberChanged -= value; }
        public event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged { add => _chargePoint.FirmwareVersionChanged += value; remove => _chargePoint.FirmwareVersionChanged -= value; }
        public event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged { add => _chargePoint.NumberOfPhasesChanged += value; remove => _chargePoint.NumberOfPhasesChanged -= value; }
        public event EventHandler<ValueEventArgs<ContactorState>> SwitchContactorSignal { add => _chargePoint.SwitchContactorSignal += value; remove => _chargePoint.SwitchContactorSignal -= value; }
        public event EventHandler<CurrentEventArgs> ChargingCurrentSumChanged { add => _chargePoint.ChargingCurrentSumChanged += value; remove => _chargePoint.ChargingCurrentSumChanged -= value; }
        public event EventHandler<CurrentEventArgs> ChargingCurrentL1Changed { add => _chargePoint.ChargingCurrentL1Changed += value; remove => _chargePoint.ChargingCurrentL1Changed -= value; }
        public event EventHandler<CurrentEventArgs> ChargingCurrentL2Changed { add => _chargePoint.ChargingCurrentL2Changed += value; remove => _chargePoint.ChargingCurrentL2Changed -= value; }
        public event EventHandler<CurrentEventArgs> ChargingCurrentL3Changed { add => _chargePoint.ChargingCurrentL3Changed += value; remove => _chargePoint.ChargingCurrentL3Changed -= value; }
        public event EventHandler<PowerEventArgs> ChargingPowerSumChanged { add => _chargePoint.ChargingPowerSumChanged += value; remove => _chargePoint.ChargingPowerSumChanged -= value; }
        public event EventHandler<PowerEventArgs> ChargingPowerL1Changed { add => _chargePoint.ChargingPowerL1Changed += value; remove => _chargePoint.ChargingPowerL1Changed -= value; }
        public event EventHandler<PowerEventArgs> ChargingPowerL2Changed { add => _chargePoint.ChargingPowerL2Changed += value; remove => _chargePoint.ChargingPowerL2Changed -= value; }
        public event EventHandler<PowerEventArgs> ChargingPowerL3Changed { add => _chargePoint.ChargingPowerL3Changed += value; remove => _chargePoint.ChargingPowerL3Changed -= value; }
        public event EventHandler<EnergyEventArgs> EnergyConsumptionLastChargeChanged { add => _chargePoint.EnergyConsumptionLastChargeChanged += value; remove => _chargePoint.EnergyConsumptionLastChargeChanged -= value; }
        public event EventHandler<EnergyEventArgs> EnergyConsumptionTotalChanged { add => _chargePoint.EnergyConsumptionTotalChanged += value; remove => _chargePoint.EnergyConsumptionTotalChanged -= value; }
        public event EventHandler<ValueEventArgs<FaultState>> FaultStateChanged { add => _chargePoint.FaultStateChanged += value; remove => _chargePoint.FaultStateChanged -= value; }

        /// <summary>
        /// Passes through unchanged; only LoadCurrentLimits reflects the grid interruption.
        /// </summary>
        public CurrentLimits EtsLoadCurrentLimits => _chargePoint.EtsLoadCurrentLimits;

        public PhaseRotation GetPhaseRotation() => _chargePoint.GetPhaseRotation();
        public void InitModbusConnection(IModbusCommunicationManager manager) => _chargePoint.InitModbusConnection(manager);
        public void StopConnecting() => _chargePoint.StopConnecting();
        public Task SwitchOperationState(OperatingState state) => _chargePoint.SwitchOperationState(state);
        /// <summary>
        /// This interruption and the two load management interruptions below go straight to the
        /// wrapped charge point and are independent of the grid interruption state kept here.
        /// </summary>
        public Task SwitchInterruptionState(InterruptionState state) => _chargePoint.SwitchInterruptionState(state);
        public Task UnlockCarConnection() => _chargePoint.UnlockCarConnection();
        public Task SetChargingCurrentSetpoint(CurrentValue setpoint) => _chargePoint.SetChargingCurrentSetpoint(setpoint);
        public Task SwitchNumberOfPhases(SelectablePhases phases) => _chargePoint.SwitchNumberOfPhases(phases);
        public Task SwitchLoadManagementInterruptionState(InterruptionState state) => _chargePoint.SwitchLoadManagementInterruptionState(state);
        public Task SwitchLoadManagementEmergencyInterruptionState(InterruptionState state) => _chargePoint.SwitchLoadManagementEmergencyInterruptionState(state);
        public void SetEnergyConsumptionTotal(EnergyValue energy) => _chargePoint.SetEnergyConsumptionTotal(energy);
        /// <summary>
        /// Disposing the wrapper disposes the wrapped charge point, so the wrapper owns it.
        /// </summary>
        public void Dispose() => _chargePoint.Dispose();
    }
}
