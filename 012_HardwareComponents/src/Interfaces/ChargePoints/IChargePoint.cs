/*
 * Declares how the rest of the program sees a charge point. Each value the station reports arrives
 * through its own change event, and each command is a method, most of them returning a Task.
 * IGridInterruptableChargePoint adds one more interruption source on top of IChargePoint.
 * IMultiChargePoint hands out IChargePoint instances for one station, optionally joined to an
 * IElectricMeter and a ChargingCompletedMonitoring.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using ModbusCommunicationManager.Interfaces;
using UnitValues;

namespace HardwareComponents.Interfaces.ChargePoints
{
    /// <summary>
    /// One charge point. Subscribing to a value its station cannot give throws NotSupportedException.
    /// </summary>
    public interface IChargePoint : IDisposable
    {
        event EventHandler<ConnectedEventArgs> ConnectedChanged;
        event EventHandler<StatusEventArgs> StatusChanged;
        event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        event EventHandler<ValueEventArgs<ChargingState>> ChargingStateChanged;
        event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged;
        /// <summary>
        /// Each of the three interruption sources has its own event and its own switch method
        /// (SwitchInterruptionState, SwitchLoadManagementInterruptionState,
        /// SwitchLoadManagementEmergencyInterruptionState). All three events carry the same
        /// InterruptionStateEventArgs, so a handler has to tell them apart by the event it is
        /// attached to.
        /// </summary>
        event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
        event EventHandler<InterruptionStateEventArgs> LoadManagementInterruptionStateChanged;
        event EventHandler<InterruptionStateEventArgs> LoadManagementEmergencyInterruptionStateChanged;
        event EventHandler<ValueEventArgs<TemperatureWarning>> TemperatureWarningChanged;
        event EventHandler<ValueEventArgs<TemperatureValue>> InternalTemperatureChanged;
        event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;
        /// <summary>
        /// The start and end stamps and the last duration are TimeSpan values rather than DateTime,
        /// so they carry no calendar date.
        /// </summary>
        event EventHandler<ValueEventArgs<TimeSpan>> TimeStampStartChargingChanged;
        event EventHandler<ValueEventArgs<TimeSpan>> TimeStampEndChargingChanged;
        event EventHandler<ValueEventArgs<TimeSpan>> LastChargingDurationChanged;
        event EventHandler<ValueEventArgs<string>> CarIDChanged;
        event EventHandler<ValueEventArgs<string>> RFIDTagChanged;
        event EventHandler<SerialNumberEventArgs> SerialNumberChanged;
        event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;
        /// <summary>
        /// Its command counterpart is SwitchNumberOfPhases, which takes a SelectablePhases value.
        /// </summary>
        event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged;
        /// <summary>
        /// Named as a signal rather than a change, unlike the other events; it carries a
        /// ContactorState.
        /// </summary>
        event EventHandler<ValueEventArgs<ContactorState>> SwitchContactorSignal;
        /// <summary>
        /// The sum and each of L1 to L3 have separate events, for currents and for powers alike. A
        /// subscriber can listen to the sum alone or to single phases.
        /// </summary>
        event EventHandler<CurrentEventArgs> ChargingCurrentSumChanged;
        event EventHandler<CurrentEventArgs> ChargingCurrentL1Changed;
        event EventHandler<CurrentEventArgs> ChargingCurrentL2Changed;
        event EventHandler<CurrentEventArgs> ChargingCurrentL3Changed;
        event EventHandler<PowerEventArgs> ChargingPowerSumChanged;
        event EventHandler<PowerEventArgs> ChargingPowerL1Changed;
        event EventHandler<PowerEventArgs> ChargingPowerL2Changed;
        event EventHandler<PowerEventArgs> ChargingPowerL3Changed;
        event EventHandler<EnergyEventArgs> EnergyConsumptionLastChargeChanged;
        event EventHandler<EnergyEventArgs> EnergyConsumptionTotalChanged;
        event EventHandler<ValueEventArgs<FaultState>> FaultStateChanged;

        /// <summary>The limits configured in ETS.</summary>
        CurrentLimits EtsLoadCurrentLimits { get; }

        /// <summary>The limits the load management may use now.</summary>
        CurrentLimits LoadCurrentLimits { get; }

        /// <summary>
        /// A method, not a property. The same PhaseRotation type is passed in through
        /// IMultiChargePoint.CreateInstance.
        /// </summary>
        PhaseRotation GetPhaseRotation();

        void InitModbusConnection(IModbusCommunicationManager modbusCommunicationManager);
        void StartConnecting();
        void StopConnecting();

        /// <summary>
        /// Commands return a Task so callers can await the write to the station.
        /// SetEnergyConsumptionTotal is the only public command that returns void.
        /// </summary>
        Task SwitchOperationState(OperatingState state);
        Task SwitchInterruptionState(InterruptionState state);
        Task UnlockCarConnection();
        /// <summary>
        /// ChargingCurrentSetpointChanged is the event for the same value.
        /// </summary>
        Task SetChargingCurrentSetpoint(CurrentValue setpoint);
        Task SwitchNumberOfPhases(SelectablePhases phases);
        Task SwitchLoadManagementInterruptionState(InterruptionState state);
        Task SwitchLoadManagementEmergencyInterruptionState(InterruptionState state);
        /// <summary>
        /// Synchronous, unlike the other commands. EnergyConsumptionTotalChanged is the event for
        /// the same value.
        /// </summary>
        void SetEnergyConsumptionTotal(EnergyValue energy);

        /// <summary>Caps the current while the grid operator interrupts; null lifts the cap.</summary>
        internal Task SetGridCurrentLimit(CurrentValue? limit);
    }

    /// <summary>A charge point that also obeys the distribution system operator's interruption.</summary>
    public interface IGridInterruptableChargePoint : IChargePoint
    {
        /// <summary>
        /// The only event this interface adds. It reports with the same InterruptionStateEventArgs
        /// as the other interruption sources.
        /// </summary>
        event EventHandler<InterruptionStateEventArgs> GridInterruption0AStateChanged;

        /// <summary>
        /// Added alongside the three interruption switches inherited from IChargePoint, not in
        /// place of any of them.
        /// </summary>
        Task SwitchGridInterruptionState(InterruptionState state);
    }

    /// <summary>A station with several charge points behind one Modbus endpoint.</summary>
    public interface IMultiChargePoint
    {
        /// <summary>
        /// The one endpoint shared by every charge point this station creates.
        /// </summary>
        IPEndPoint ModbusIPEndPoint { get; }

        /// <summary>
        /// The meter and the monitoring may be null. With a meter given, it can stand in for the
        /// station's own measurements, as IElectricMeter describes.
        /// </summary>
        IChargePoint CreateInstance(ChargePointParameters parameters, PhaseRotation phaseRotation,
                                    IElectricMeter? electricMeter, ChargingCompletedMonitoring? monitoring);
    }
}
