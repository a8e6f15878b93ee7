/*
 * Drives one Modbus charge point and its optional external meter. ModbusConnector calls back
 * through IModbusConnectorClient to connect, identify the station and start polling. After that, a
 * per-slot Scheduler runs Poll every second. Poll reads the values, fills in missing phase values,
 * feeds an energy counter and raises each changed value through Publish. Commands run through
 * Command, which changes state under _commandLock and writes EffectiveCurrent to the station. Poll
 * also rewrites that current after 30 s without a write. Handlers are kept per event name;
 * subscribing to an event the hardware cannot give throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ErrorHandler;
using ErrorHandler.Errors;
using ErrorHandler.Interfaces;
using HardwareComponents.ChargePoints.Implementations;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Extensions;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using HardwareComponentsShared.Interfaces;
using log4net;
using ModbusCommunicationManager.Interfaces;
using Schedulers;
using UnitValues;
using CoreErrors = ErrorHandler.Errors.ChargePointCore.FunctionUnspecificErrors;
using MeterErrors = ErrorHandler.Errors.ExternalElectricMeter.FunctionUnspecificErrors;

namespace HardwareComponents.ChargePoints
{
    /// <summary>
    /// The common logic of a charge point: connects and reconnects through ModbusConnector, polls its
    /// station (and its external meter), raises what changed, and turns the start/stop, interruption,
    /// setpoint and phase commands into the current the station may give.
    /// </summary>
    public class ChargePoint : IChargePoint, IModbusConnectorClient
    {
        /// <summary>
        /// Seconds between two reads of the station.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// The current is written again at least this often, even when no command changed it.
        /// </summary>
        private static readonly TimeSpan RewriteInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// These ids tell the error delegate which operation a read or write error belongs to. The
        /// unlock write also reports under CurrentId.
        /// </summary>
        private const ushort ValuesId = 1;
        private const ushort CurrentId = 2;
        private const ushort PhasesId = 3;

        private readonly ILog _logger;
        private readonly ModbusChargePointDevice _device;
        private readonly IElectricMeter? _meter;
        private readonly PhaseRotation _phaseRotation;
        private readonly ChargingCompletedMonitoring? _monitoring;
        private readonly IExternalElectricMeterErrorDelegate? _meterErrors;
        private readonly IChargePointCoreErrorDelegate? _errors;
        private readonly IScheduler _scheduler;
        /// <summary>
        /// Names of events this hardware cannot feed; On throws for them.
        /// </summary>
        private readonly HashSet<string> _unsupported = new();
        /// <summary>
        /// Combined handlers per event name, filled by the event accessors.
        /// </summary>
        private readonly Dictionary<string, Delegate?> _handlers = new();
        /// <summary>
        /// Last value raised per event name, so Publish raises only changes. It is cleared in
        /// StartConnecting so every value is raised again after a restart.
        /// </summary>
        private readonly Dictionary<string, object> _last = new();
        /// <summary>
        /// True when the total energy comes from an energy value read from the meter or station;
        /// false when it is integrated from the power sum.
        /// </summary>
        private readonly bool _energyFromRegister;
        private readonly EnergyCounterEnergyInput _energyCounter = new();
        private readonly EnergyCounterPowerInput _powerCounter = new();
        /// <summary>
        /// Serializes commands, writes to the station and the phase switching flag.
        /// </summary>
        private readonly object _commandLock = new();

        private IModbusConnector? _connector;
        private bool _connected;
        private OperatingState _operatingState = OperatingState.Start;
        private InterruptionState _interruption = InterruptionState.NotInterrupted;
        private InterruptionState _loadManagementInterruption = InterruptionState.NotInterrupted;
        private InterruptionState _emergencyInterruption = InterruptionState.NotInterrupted;
        private CurrentValue _setpoint;
        private CurrentValue? _gridLimit;
        private bool _switchingPhases;
        /// <summary>
        /// Starts at MinValue, so the first poll always finds the rewrite interval passed.
        /// </summary>
        private DateTime _writtenAt = DateTime.MinValue;
        private CarConnection? _car;
        private ChargingState? _charging;
        private DateTime _chargingSince;
        /// <summary>
        /// Total energy when the car last connected; the last charge is the total minus this value.
        /// </summary>
        private EnergyValue _sessionStart = EnergyValue.EnergyZero;
        /// <summary>
        /// Holds the warning state between polls so the warning has a hysteresis.
        /// </summary>
        private bool _overTemperature;
        /// <summary>
        /// Starts true, so the first failed meter read logs and sets the error once.
        /// </summary>
        private bool _meterReachable = true;
        private bool _meterError;

        public ChargePoint(ModbusChargePointDevice device, IElectricMeter? electricMeter, PhaseRotation phaseRotation,
                           ChargingCompletedMonitoring? monitoring, IExternalElectricMeterErrorDelegate? meterErrors)
        {
            _device = device;
            _meter = electricMeter;
            _phaseRotation = phaseRotation;
            _monitoring = monitoring;
            _meterErrors = meterErrors;
            _errors = device.Parameters.ErrorCallbacks;
            _logger = LogManager.GetLogger(GetType().FullName + $"[{device.Parameters.Slot.Slot}]");
            // Poll is registered here but runs only once StartPolling starts the scheduler.
            _scheduler = new Scheduler($"ChargePoint{device.Parameters.Slot.Slot}");
            _scheduler.Add(Poll, PollInterval);
            EtsLoadCurrentLimits = device.Parameters.CurrentLimits;
            // Until a setpoint command arrives, the station may charge up to the ETS maximum.
            _setpoint = EtsLoadCurrentLimits.Max;

            // A phase's current and power events are unsupported only when neither the meter nor
            // the station gives that phase's current or power.
            string[] phases = ["L1", "L2", "L3"];
            var measuresAnyPhase = false;
            for (var i = 0; i < 3; i++)
            {
                // Current and power of a phase stand in for each other (230 V per phase).
                if (Gives(Measurand.Current, i) || Gives(Measurand.Power, i))
                {
                    measuresAnyPhase = true;
                }
                else
                {
                    _unsupported.Add($"ChargingCurrent{phases[i]}Changed");
                    _unsupported.Add($"ChargingPower{phases[i]}Changed");
                }
            }

            // Sum and energy events need at least one phase value or a power sum register.
            if (!measuresAnyPhase && device.PowerSumRegister is null)
            {
                _unsupported.UnionWith([nameof(ChargingCurrentSumChanged), nameof(ChargingPowerSumChanged),
                                        nameof(EnergyConsumptionTotalChanged), nameof(EnergyConsumptionLastChargeChanged)]);
            }

            if (device.TemperatureRegister is null)
            {
                _unsupported.Add(nameof(InternalTemperatureChanged));
            }

            // The warning needs both a temperature and limits to compare it with.
            if (device.TemperatureRegister is null || device.Parameters.TempLimits is null)
            {
                _unsupported.Add(nameof(TemperatureWarningChanged));
            }

            if (!device.GivesRfidTag)
            {
                _unsupported.Add(nameof(RFIDTagChanged));
            }

            if (!device.GivesFault)
            {
                _unsupported.Add(nameof(FaultStateChanged));
            }

            _unsupported.Add(nameof(CarIDChanged));
            _unsupported.Add(nameof(SwitchContactorSignal));

            // With a meter, only the meter decides and any station energy register is ignored. A
            // meter without energy gives false, so energy is integrated from power. Without a
            // meter, the station's energy total register decides.
            _energyFromRegister = _meter?.Gives(Measurand.Energy) ?? device.EnergyTotalRegister is not null;
            // Both counters raise the total event; Publish feeds only the counter that matches
            // _energyFromRegister.
            _energyCounter.EnergyValueChanged += (_, args) => PublishEnergy(args.Value);
            _powerCounter.EnergyValueChanged += (_, args) => PublishEnergy(args.Value);
        }

        /// <summary>
        /// Each accessor passes the event's own name through CallerMemberName, and Publish looks
        /// handlers up by that same name.
        /// </summary>
        public event EventHandler<ConnectedEventArgs> ConnectedChanged { add => On(value); remove => Off(value); }
        public event EventHandler<StatusEventArgs> StatusChanged { add => On(value); remove => Off(value); }
        public event EventHandler<CarConnectionEventArgs> CarConnectionChanged { add => On(value); remove => Off(value); }
        public event EventHandler<ValueEventArgs<ChargingState>> ChargingStateChanged { add => On(value); remove => Off(value); }
        public event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged { add => On(value); remove => Off(value); }
        public event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged { add => On(value); remove => Off(value); }
        public event EventHandler<InterruptionStateEventArgs> LoadManagementInterruptionStateChanged { add => On(value); remove => Off(value); }
        public event EventHandler<InterruptionStateEventArgs> LoadManagementEmergencyInterruptionStateChanged { add => On(value); remove => Off(value); }
        public event EventHandler<ValueEventArgs<TemperatureWarning>> TemperatureWarningChanged { add => On(value); remove => Off(value); }
        public event EventHandler<ValueEventArgs<TemperatureValue>> InternalTemperatureChanged { add => On(value); remove => Off(value); }
        public event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged { add => On(value); remove => Off(value); }
        public event EventHandler<ValueEventArgs<TimeSpan>> TimeStampStartChargingChanged { add => On(value); remove => Off(value); }
        public event EventHandler<ValueEventArgs<TimeSpan>> TimeStampEndChargingChanged { add => On(value); remove => Off(value); }
        public event EventHandler<ValueEventArgs<TimeSpan>> LastChargingDurationChanged { add => On(value); remove => Off(value); }
        public event EventHandler<ValueEventArgs<string>> CarIDChanged { add => On(value); remove => Off(value); }
        public event EventHandler<ValueEventArgs<string>> RFIDTagChanged { add => On(value); remove => Off(value); }
        public event EventHandler<SerialNumberEventArgs> SerialNumberChanged { add => On(value); remove => Off(value); }
        public event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged { add => On(value); remove => Off(value); }
        public event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged { add => On(value); remove => Off(value); }
        public event EventHandler<ValueEventArgs<ContactorState>> SwitchContactorSignal { add => On(value); remove => Off(value); }
        public event EventHandler<CurrentEventArgs> ChargingCurrentSumChanged { add => On(value); remove => Off(value); }
        public event EventHandler<CurrentEventArgs> ChargingCurrentL1Changed { add => On(value); remove => Off(value); }
        public event EventHandler<CurrentEventArgs> ChargingCurrentL2Changed { add => On(value); remove => Off(value); }
        public event EventHandler<CurrentEventArgs> ChargingCurrentL3Changed { add => On(value); remove => Off(value); }
        public event EventHandler<PowerEventArgs> ChargingPowerSumChanged { add => On(value); remove => Off(value); }
        public event EventHandler<PowerEventArgs> ChargingPowerL1Changed { add => On(value); remove => Off(value); }
        public event EventHandler<PowerEventArgs> ChargingPowerL2Changed { add => On(value); remove => Off(value); }
        public event EventHandler<PowerEventArgs> ChargingPowerL3Changed { add => On(value); remove => Off(value); }
        public event EventHandler<EnergyEventArgs> EnergyConsumptionLastChargeChanged { add => On(value); remove => Off(value); }
        public event EventHandler<EnergyEventArgs> EnergyConsumptionTotalChanged { add => On(value); remove => Off(value); }
        public event EventHandler<ValueEventArgs<FaultState>> FaultStateChanged { add => On(value); remove => Off(value); }

        public CurrentLimits EtsLoadCurrentLimits { get; }

        public CurrentLimits LoadCurrentLimits => EtsLoadCurrentLimits;

        public PhaseRotation GetPhaseRotation() => _phaseRotation;

        public void InitModbusConnection(IModbusCommunicationManager modbusCommunicationManager)
        {
            _device.InitModbusConnection(modbusCommunicationManager);
            _meter?.InitModbusConnection(modbusCommunicationManager);
        }

        /// <summary>Raises the initial connection and interruption states, then connects in the background.</summary>
        public void StartConnecting()
        {
            lock (_last)
            {
                // Forgets the last values, so the initial states below are raised even if they
                // equal the earlier ones.
                _last.Clear();
            }

            Publish(nameof(ConnectedChanged), ConnectedEventArgs.ConnectedState.Disconnected, s => new ConnectedEventArgs(s));
            Publish(nameof(InterruptionStateChanged), _interruption, s => new InterruptionStateEventArgs(s));
            Publish(nameof(LoadManagementInterruptionStateChanged), _loadManagementInterruption, s => new InterruptionStateEventArgs(s));
            Publish(nameof(LoadManagementEmergencyInterruptionStateChanged), _emergencyInterruption, s => new InterruptionStateEventArgs(s));
            Publish(nameof(ChargingCurrentSetpointChanged), EffectiveCurrent(), c => new CurrentEventArgs(c));

            var connector = new ModbusConnector();
            connector.SetLogger(_logger);
            connector.SetClient(this);
            _connector = connector;
            // Connecting runs in the background, so this call returns at once.
            Task.Run(() => connector.StartConnecting());
        }

        public void StopConnecting()
        {
            _connector?.Dispose();
            _connector = null;
            _scheduler.Stop();
            // With _connected false, Write skips any command that arrives while stopped.
            _connected = false;
        }

        /// <summary>
        /// Each state change is applied and followed by a write of the new effective current.
        /// </summary>
        public Task SwitchOperationState(OperatingState state) => Command(() => _operatingState = state);

        public Task SwitchInterruptionState(InterruptionState state) => Command(() =>
        {
            _interruption = state;
            Publish(nameof(InterruptionStateChanged), state, s => new InterruptionStateEventArgs(s));
        });

        public Task SwitchLoadManagementInterruptionState(InterruptionState state) => Command(() =>
        {
            _loadManagementInterruption = state;
            Publish(nameof(LoadManagementInterruptionStateChanged), state, s => new InterruptionStateEventArgs(s));
        });

        public Task SwitchLoadManagementEmergencyInterruptionState(InterruptionState state) => Command(() =>
        {
            _emergencyInterruption = state;
            Publish(nameof(LoadManagementEmergencyInterruptionStateChanged), state, s => new InterruptionStateEventArgs(s));
        });

        /// <summary>
        /// A null limit removes the cap.
        /// </summary>
        Task IChargePoint.SetGridCurrentLimit(CurrentValue? limit) => Command(() => _gridLimit = limit);

        /// <summary>0 A pauses; other values are held within the ETS limits.</summary>
        public Task SetChargingCurrentSetpoint(CurrentValue setpoint) => Command(() =>
            _setpoint = setpoint.IsZero ? CurrentValue.CurrentZero
                : CurrentValue.Min(CurrentValue.Max(setpoint, EtsLoadCurrentLimits.Min), EtsLoadCurrentLimits.Max));

        public Task UnlockCarConnection() => Task.Run(() =>
        {
            lock (_commandLock)
            {
                Write(_device.Unlock, CurrentId);
            }
        });

        /// <summary>Pauses charging, waits the configured delay, switches and resumes.</summary>
        public Task SwitchNumberOfPhases(SelectablePhases phases)
        {
            // The returned task completes at once without any change.
            if (!_device.Parameters.PhaseSwitchingPossible)
            {
                _logger.Warn($"Phase switching to {phases} ignored: not possible for this charge point.");
                return Task.CompletedTask;
            }

            return Task.Run(async () =>
            {
                lock (_commandLock)
                {
                    // While the flag is set, EffectiveCurrent is 0, so the first write pauses
                    // charging. Polls also stop raising the station's phase state.
                    _switchingPhases = true;
                    Publish(nameof(NumberOfPhasesChanged), phases == SelectablePhases.SinglePhase
                                ? SelectablePhasesState.SwitchingTo1P : SelectablePhasesState.SwitchingTo3P,
                            s => new NumberOfSelectablePhasesEventArgs(s));
                    WriteCurrent();
                }

                // The lock is released during the delay, so polls and other commands go on; their
                // writes send 0 A while the flag is set.
                await Task.Delay(_device.Parameters.PhaseSwitchDelay);
                lock (_commandLock)
                {
                    // If WritePhases fails, Write logs it and sets the error. The flag is still
                    // cleared, and charging resumes with the old phase count.
                    Write(() => _device.WritePhases(phases), PhasesId);
                    _switchingPhases = false;
                    Publish(nameof(NumberOfPhasesChanged), phases.ToSelectablePhasesState(),
                            s => new NumberOfSelectablePhasesEventArgs(s));
                    WriteCurrent();
                }
            });
        }

        /// <summary>Restores the total energy (e.g. read back from the bus at start).</summary>
        public void SetEnergyConsumptionTotal(EnergyValue energy)
        {
            // The session start moves with the total, so that the last charge keeps what was charged.
            _sessionStart = new WattHour(_sessionStart.AsWattHour + energy.AsWattHour - TotalEnergy.AsWattHour);
            // Both counters are set so that the total goes on from the restored value, whichever
            // source is in use.
            _energyCounter.Value = energy;
            _powerCounter.Value = energy;
            PublishEnergy(energy);
        }

        public void Dispose()
        {
            // The connector and scheduler stop first, so no poll or reconnect uses the device
            // while it is disposed.
            StopConnecting();
            _scheduler.Dispose();
            _device.Dispose();
            _meter?.Dispose();
        }

        #region IModbusConnectorClient

        void IModbusConnectorClient.ReInitIpConnections()
        {
            try
            {
                _device.Connect();
            }
            catch (Exception e)
            {
                // Any connect failure is reported to the connector as not reachable.
                throw new ComponentNotReachableException(e.Message, e);
            }
        }

        void IModbusConnectorClient.CheckComponentAvailability()
        {
            (string SerialNumber, string FirmwareVersion) identity;
            // Exceptions are sorted for the connector. An identify error passes through as it is.
            // A Modbus exception answer from the slave means something answered but was not
            // identified. Any other failure counts as not reachable.
            try
            {
                identity = _device.Identify();
            }
            catch (ComponentNotIdentifiableException)
            {
                throw;
            }
            catch (NModbus.SlaveException e)
            {
                throw new ComponentNotIdentifiableException(e.Message, e);
            }
            catch (Exception e)
            {
                throw new ComponentNotReachableException(e.Message, e);
            }

            // Identity is raised only after a successful identification.
            Publish(nameof(SerialNumberChanged), identity.SerialNumber, s => new SerialNumberEventArgs(s));
            Publish(nameof(FirmwareVersionChanged), identity.FirmwareVersion,
                    f => new FirmwareVersionEventArgs(new FirmwareVersion(f)));
        }

        void IModbusConnectorClient.StartPolling()
        {
            lock (_commandLock)
            {
                // The station gets the effective current before the first poll runs.
                WriteCurrent();
            }

            _scheduler.Start();
        }

        void IModbusConnectorClient.StopPolling() => _scheduler.Stop();

        void IModbusConnectorClient.CallOnConnectedChanged(ConnectedEventArgs.ConnectedState connectionState)
            => Publish(nameof(ConnectedChanged), connectionState, s => new ConnectedEventArgs(s));

        void IModbusConnectorClient.SetNotReachableError() => _errors?.SetError(CoreErrors.NotReachable);

        void IModbusConnectorClient.UnsetNotReachableError() => _errors?.UnsetError(CoreErrors.NotReachable);

        void IModbusConnectorClient.SetWrongComponentError() => _errors?.SetError(CoreErrors.WrongComponentFound);

        void IModbusConnectorClient.UnsetWrongComponentError() => _errors?.UnsetError(CoreErrors.WrongComponentFound);

        /// <summary>
        /// Write sends nothing while this is false.
        /// </summary>
        void IModbusConnectorClient.SetConnected(bool isConnected) => _connected = isConnected;

        #endregion

        /// <summary>
        /// Connection-type failures go to the connector to reconnect. Any other read failure only
        /// sets a read error and keeps the connection. Both return before publishing, so the last
        /// raised values stay in place.
        /// </summary>
        private void Poll()
        {
            DeviceReading reading;
            try
            {
                reading = _device.Read();
            }
            catch (Exception e) when (IsConnectionLoss(e))
            {
                _logger.Warn($"Reading the charge point failed: {e.Message}");
                _connector?.ConnectionErrorOccurred();
                return;
            }
            catch (Exception e)
            {
                _logger.Error($"Reading the charge point failed: {e.Message}");
                _errors?.SetError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.Communication, ValuesId);
                return;
            }

            // A successful read clears the read error for the values.
            _errors?.SetError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.NoError, ValuesId);
            ReadMeter(reading);
            Publish(reading);

            lock (_commandLock)
            {
                // Any write through WriteCurrent, by a command or here, restarts the 30 s count.
                if (DateTime.UtcNow - _writtenAt >= RewriteInterval)
                {
                    WriteCurrent();
                }
            }
        }

        /// <summary>
        /// The meter fills its values into the reading. The reachable and device-error flags change
        /// the error delegate only when their state changes, so each error is set or unset once per
        /// transition.
        /// </summary>
        private void ReadMeter(Measurements reading)
        {
            if (_meter is null)
            {
                return;
            }

            try
            {
                _meter.Read(reading);
                if (!_meterReachable)
                {
                    _meterErrors?.UnsetError(MeterErrors.NotReachable);
                }

                _meterReachable = true;
                if (_meter.HasDeviceError != _meterError)
                {
                    _meterError = _meter.HasDeviceError;
                    if (_meterError)
                    {
                        _meterErrors?.SetError(MeterErrors.ComponentSpecificError);
                    }
                    else
                    {
                        _meterErrors?.UnsetError(MeterErrors.ComponentSpecificError);
                    }
                }
            }
            catch (Exception e)
            {
                if (_meterReachable)
                {
                    _logger.Error($"External electric meter not readable: {e.Message}");
                    _meterErrors?.SetError(MeterErrors.NotReachable);
                }

                _meterReachable = false;
                // Dropping the total here keeps Publish from feeding the energy counter with a
                // total from elsewhere while the meter is down.
                if (_energyFromRegister)
                {
                    // The total goes on from the meter once it is back, not from the station's register.
                    reading.EnergyTotal = null;
                }
            }
        }

        private void Publish(DeviceReading reading)
        {
            // Local time is used, since the timestamps are raised as time of day.
            var now = DateTime.Now;
            Publish(nameof(StatusChanged), reading.Status, s => new StatusEventArgs(s));

            // A change to CarConnected, including the first poll, starts a new session from the
            // current total.
            if (_car != reading.Car)
            {
                if (reading.Car == CarConnection.CarConnected)
                {
                    _sessionStart = TotalEnergy;
                }

                _car = reading.Car;
            }

            Publish(nameof(CarConnectionChanged), reading.Car, c => new CarConnectionEventArgs(c));

            // Entering Charging records the start. Leaving Charging raises the end and the
            // duration since the recorded start. A change between two non-charging states raises
            // neither.
            if (_charging != reading.Charging)
            {
                if (reading.Charging == ChargingState.Charging)
                {
                    _chargingSince = now;
                    Publish(nameof(TimeStampStartChargingChanged), now.TimeOfDay, t => new ValueEventArgs<TimeSpan>(t));
                }
                else if (_charging == ChargingState.Charging)
                {
                    Publish(nameof(TimeStampEndChargingChanged), now.TimeOfDay, t => new ValueEventArgs<TimeSpan>(t));
                    Publish(nameof(LastChargingDurationChanged), now - _chargingSince, t => new ValueEventArgs<TimeSpan>(t));
                }

                _charging = reading.Charging;
            }

            Publish(nameof(ChargingStateChanged), reading.Charging, c => new ValueEventArgs<ChargingState>(c));

            string[] phaseNames = ["L1", "L2", "L3"];
            for (var i = 0; i < 3; i++)
            {
                // A missing current is derived from power first, then a missing power from the
                // current, which may be the one just derived. A phase with either value ends up
                // with both; a phase with neither stays null, and Publish skips it.
                reading.Currents[i] ??= reading.Powers[i] is { } p ? new CurrentValue(p) : null;
                reading.Powers[i] ??= reading.Currents[i] is { } c ? new PowerValue(c) : null;
                Publish($"ChargingCurrent{phaseNames[i]}Changed", reading.Currents[i], c => new CurrentEventArgs(c));
                Publish($"ChargingPower{phaseNames[i]}Changed", reading.Powers[i], p => new PowerEventArgs(p));
            }

            // The power sum register wins; otherwise the phase powers are added. For example, L1
            // 2300 W, L2 missing and L3 2300 W give 4600 W. With no phase value at all, both sums
            // stay null.
            var currents = reading.Currents.OfType<CurrentValue>().ToList();
            var powerSum = reading.PowerSum ?? reading.Powers.OfType<PowerValue>().Aggregate((PowerValue?)null, (s, p) => s is null ? p : s + p);
            Publish(nameof(ChargingCurrentSumChanged), currents.Count == 0 ? null : currents.Aggregate((s, c) => s + c),
                    c => new CurrentEventArgs(c));
            Publish(nameof(ChargingPowerSumChanged), powerSum, p => new PowerEventArgs(p));

            // Only the counter for the chosen source is fed. With no reading for that source, the
            // total stays as it is.
            if (_energyFromRegister && reading.EnergyTotal is { } energy)
            {
                _energyCounter.SetEnergy(energy);
            }
            else if (!_energyFromRegister && powerSum is not null)
            {
                _powerCounter.SetPower(powerSum);
            }

            Publish(nameof(EnergyConsumptionLastChargeChanged), (EnergyValue)new WattHour(TotalEnergy.AsWattHour - _sessionStart.AsWattHour),
                    e => new EnergyEventArgs(e));

            if (_monitoring is not null)
            {
                // The highest phase current, or 0 A when no phase gives one, goes to the
                // completion monitoring.
                var maxCurrent = currents.Count == 0 ? CurrentValue.CurrentZero : currents.Aggregate(CurrentValue.Max);
                Publish(nameof(ChargingCompletedStateChanged), _monitoring.Update(maxCurrent, reading.Car == CarConnection.CarConnected),
                        s => new ChargingCompletedStateEventArgs(s));
            }

            if (reading.Temperature is { } temperature)
            {
                Publish(nameof(InternalTemperatureChanged), temperature, t => new ValueEventArgs<TemperatureValue>(t));
                if (_device.Parameters.TempLimits is { } limits)
                {
                    // Hysteresis example with Upper 80 and Lower 70: 75 stays Normal, 85 switches
                    // to OverTemp, 75 stays OverTemp, and 70 returns to Normal because it is not
                    // above Lower.
                    _overTemperature = _overTemperature ? temperature > limits.Lower : temperature > limits.Upper;
                    Publish(nameof(TemperatureWarningChanged), _overTemperature ? TemperatureWarning.OverTemp : TemperatureWarning.Normal,
                            w => new ValueEventArgs<TemperatureWarning>(w));
                }
            }

            // During a switch the transitional state raised by SwitchNumberOfPhases must not be
            // replaced by the station's value.
            if (!_switchingPhases && reading.Phases is { } phases)
            {
                Publish(nameof(NumberOfPhasesChanged), phases, s => new NumberOfSelectablePhasesEventArgs(s));
            }

            Publish(nameof(RFIDTagChanged), reading.RfidTag, t => new ValueEventArgs<string>(t));
            // Changes are keyed on Info1AsString, so a fault whose other fields differ is not
            // raised again. A null fault gives a null key and raises nothing.
            Publish(nameof(FaultStateChanged), reading.Fault?.Info1AsString, _ => new ValueEventArgs<FaultState>(reading.Fault!));
        }

        private EnergyValue TotalEnergy => _energyFromRegister ? _energyCounter.Value : _powerCounter.Value;

        private void PublishEnergy(EnergyValue energy)
            => Publish(nameof(EnergyConsumptionTotalChanged), energy, e => new EnergyEventArgs(e));

        /// <summary>
        /// A value counts as given if the meter gives it or the station has a register for it.
        /// </summary>
        private bool Gives(Measurand measurand, int phase)
            => _meter?.Gives(measurand, phase) == true
               || (measurand == Measurand.Current ? _device.CurrentRegisters[phase] : _device.PowerRegisters[phase]) is not null;

        /// <summary>
        /// The change and the write happen under one lock, so two commands cannot interleave and
        /// the last one's current is what the station gets. An exception in the change faults the
        /// returned task before any write.
        /// </summary>
        private Task Command(Action change) => Task.Run(() =>
        {
            lock (_commandLock)
            {
                change();
                WriteCurrent();
            }
        });

        private CurrentValue EffectiveCurrent()
        {
            // Any stop, interruption or phase switch forces 0 A, whatever the setpoint.
            if (_operatingState == OperatingState.Stop || _switchingPhases
                || _interruption == InterruptionState.Interrupted
                || _loadManagementInterruption == InterruptionState.Interrupted
                || _emergencyInterruption == InterruptionState.Interrupted)
            {
                return CurrentValue.CurrentZero;
            }

            // Example: setpoint 16 A with a grid limit of 10 A gives 10 A; without a limit it
            // gives 16 A.
            return _gridLimit is { } limit ? CurrentValue.Min(_setpoint, limit) : _setpoint;
        }

        /// <summary>Sends the effective current to the station; called under the command lock.</summary>
        private void WriteCurrent()
        {
            var current = EffectiveCurrent();
            // The setpoint event is raised even when the write is skipped, so it shows the current
            // the station should get.
            Publish(nameof(ChargingCurrentSetpointChanged), current, c => new CurrentEventArgs(c));
            Write(() => _device.WriteCurrent(current), CurrentId);
            _writtenAt = DateTime.UtcNow;
        }

        /// <summary>Writes to the station while connected; it gets the current again once it connects.</summary>
        private void Write(Action write, ushort id)
        {
            // No error is set while disconnected; StartPolling writes the current after a
            // reconnect.
            if (!_connected)
            {
                return;
            }

            try
            {
                write();
                _errors?.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.NoError, id);
            }
            catch (Exception e)
            {
                _logger.Error($"Writing to the charge point failed: {e.Message}");
                _errors?.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.Communication, id);
            }
        }

        /// <summary>
        /// These exception types are treated as a lost connection and go to the connector instead
        /// of setting a read error.
        /// </summary>
        private static bool IsConnectionLoss(Exception e)
            => e is TimeoutException or IOException or SocketException or InvalidOperationException or ObjectDisposedException;

        private void On(Delegate handler, [CallerMemberName] string name = "")
        {
            if (_unsupported.Contains(name))
            {
                throw new NotSupportedException($"{_device.GetType().Name} does not give {name}.");
            }

            lock (_handlers)
            {
                // Delegate.Combine with a null entry returns the handler itself, so the first
                // subscription needs no special case.
                _handlers[name] = Delegate.Combine(_handlers.GetValueOrDefault(name), handler);
            }
        }

        private void Off(Delegate handler, [CallerMemberName] string name = "")
        {
            lock (_handlers)
            {
                // Removing the last handler leaves a null entry, which Publish treats as no
                // subscriber.
                _handlers[name] = Delegate.Remove(_handlers.GetValueOrDefault(name), handler);
            }
        }

        /// <summary>Raises the event when the value is known and differs from the last one raised.</summary>
        private void Publish<T, TArgs>(string name, T? value, Func<T, TArgs> args) where TArgs : EventArgs
        {
            // A null value raises nothing and leaves the last value unchanged, so the next known
            // value is compared with the last one raised.
            if (value is null)
            {
                return;
            }

            lock (_last)
            {
                // The last value is boxed as object, so equality uses the value type's Equals.
                if (_last.TryGetValue(name, out var last) && last.Equals(value))
                {
                    return;
                }

                _last[name] = value;
            }

            // The handler is invoked outside both locks, so a handler may subscribe, unsubscribe
            // or trigger another Publish.
            Delegate? handler;
            lock (_handlers)
            {
                handler = _handlers.GetValueOrDefault(name);
            }

            // A failing handler is logged and does not stop the poll or command that raised the
            // event.
            try
            {
                (handler as EventHandler<TArgs>)?.Invoke(this, args(value));
            }
            catch (Exception e)
            {
                _logger.Error($"A handler of {name} failed: {e}");
            }
        }
    }
}
