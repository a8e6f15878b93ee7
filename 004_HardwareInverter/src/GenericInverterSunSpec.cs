/*
 * Adds SunSpec-based reading on top of the Modbus base. A device check runs SunSpec discovery,
 * then builds a property reader for just the properties that callers need, and scheduled jobs read
 * those properties and raise events. Both the list of required properties and the set of scheduled
 * jobs depend on which events have subscribers when they are built, so handlers have to be
 * attached before CheckComponentAvailability and StartConnecting. Subclasses add their own
 * properties through the Child hooks and decide the final status from the event and status
 * readings. Failed reads fall back to default values, and each kind of read has its own
 * OneTimeLog, which gets Log on failure and Reset on success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ErrorHandler.Errors.Inverter;
using ErrorHandler.Interfaces;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using HardwareComponentsShared.Helpers;
using HardwareInverter.DataTypes;
using HardwareInverter.Events;
using HardwareInverter.Interfaces;
using HardwareInverter.SunSpec;
using HardwareInverter.SunSpec.Provider;

namespace HardwareInverter
{
    /// <summary>
    /// Serves as a smart meter by exposing per-phase current and power events that are filled from
    /// the inverter's meter data.
    /// </summary>
    public abstract class GenericInverterSunSpec : GenericInverter, ISmartMeter
    {
        /// <summary>
        /// Supplies the register where SunSpec discovery starts.
        /// </summary>
        private readonly InverterInitSunSpecData _inverterInitSunSpecData;

        /// <summary>
        ///     access to SunSpec information
        /// </summary>
        protected readonly ISunSpec SunSpec;

        protected readonly IInverterPropertyProvider InverterPropertyProvider;
        /// <summary>
        /// Rebuilt on every CheckComponentAvailability; it always starts with Event and
        /// InverterStatus, and further entries depend on subscribers and the subclass.
        /// </summary>
        protected List<SupportedProperty> RequiredProperties;
        /// <summary>
        /// Either injected or created on the first InitPropertyHandlers and then kept; it stays
        /// null until then.
        /// </summary>
        protected IInverterPropertyReader InverterPropertyReader;
        protected readonly IInverterStatusEvaluation InverterStatusEvaluation;
        /// <summary>
        /// One log per kind of read, so each failure kind is tracked separately; the last two track
        /// a nonzero event value and a Fault status.
        /// </summary>
        private readonly OneTimeLog _eventReadErrorLog;
        private readonly OneTimeLog _statusReadErrorLog;
        private readonly OneTimeLog _serialNumberReadErrorLog;
        private readonly OneTimeLog _firmwareVersionReadErrorLog;
        private readonly OneTimeLog _acMeterDataReadErrorLog;
        private readonly OneTimeLog _eventStatusInfoLog;
        private readonly OneTimeLog _stateInfoLog;

        /// <summary>
        /// Overriding these replaces the base events that throw, so these events can be subscribed
        /// on SunSpec inverters.
        /// </summary>
        public override event EventHandler<FirmwareVersionEventArgs>? FirmwareVersionChanged;

        public override event EventHandler<SerialNumberEventArgs>? SerialNumberChanged;

        /// <summary>
        /// Note: Subscribing to this event causes additional communication to and from
        /// the device. See also SetupPolling.
        /// </summary>
        public override event EventHandler<InverterErrorEventArgs>? InverterErrorChanged;

        /// <summary>
        /// Note: Subscribing to this event causes additional communication to and from
        /// the device. See also SetupPolling.
        /// </summary>
        public override event EventHandler<InverterStatusEventArgs>? StatusChanged;

        /// <summary>
        /// Note: Subscribing to this event causes additional communication to and from
        /// the device. See also SetupPolling.
        /// </summary>
        public event EventHandler<CurrentEventArgs>? MeterCurrentL1Changed;

        /// <summary>
        /// Note: Subscribing to this event causes additional communication to and from
        /// the device. See also SetupPolling.
        /// </summary>
        public event EventHandler<CurrentEventArgs>? MeterCurrentL2Changed;

        /// <summary>
        /// Note: Subscribing to this event causes additional communication to and from
        /// the device. See also SetupPolling.
        /// </summary>
        public event EventHandler<CurrentEventArgs>? MeterCurrentL3Changed;

        /// <summary>
        /// Note: Subscribing to this event causes additional communication to and from
        /// the device. See also SetupPolling.
        /// </summary>
        public event EventHandler<PowerEventArgs>? MeterPowerL1Changed;

        /// <summary>
        /// Note: Subscribing to this event causes additional communication to and from
        /// the device. See also SetupPolling.
        /// </summary>
        public event EventHandler<PowerEventArgs>? MeterPowerL2Changed;

        /// <summary>
        /// Note: Subscribing to this event causes additional communication to and from
        /// the device. See also SetupPolling.
        /// </summary>
        public event EventHandler<PowerEventArgs>? MeterPowerL3Changed;

        /// <summary>
        /// Class for reading information and communication with a inverter using
        /// SunSpec.
        /// </summary>
        /// <param name="inverterInitData"></param>
        /// <param name="inverterInitSunSpecData"></param>
        /// <param name="errorCallbackDelegates">
        ///     Used to pass Delegates Reference which can report error states.
        ///     Use a null-Reference to leave unhandled.
        /// </param>
        /// <param name="sunSpec">Optional SunSpec implementation to be used instead of default</param>
        /// <param name="sunSpecRegisterProvider"></param>
        /// <param name="inverterPropertyProvider"></param>
        /// <param name="inverterPropertyReader"></param>
        /// <param name="inverterStatusEvaluation"></param>
        protected GenericInverterSunSpec(
            InverterInitData inverterInitData,
            InverterInitSunSpecData
                inverterInitSunSpecData
            , IInverterErrorDelegate?
                errorCallbackDelegates
            , ISunSpec? sunSpec = null
            , ISunSpecRegisterProvider?
                sunSpecRegisterProvider = null
            , IInverterPropertyProvider? inverterPropertyProvider = null
            , IInverterPropertyReader? inverterPropertyReader = null,
            IInverterStatusEvaluation? inverterStatusEvaluation = null
        ) : base(inverterInitData, errorCallbackDelegates)
        {
            // The default SunSpec implementation uses the same client id and logger as this
            // inverter.
            SunSpec = sunSpec ?? new SunSpec.SunSpec(inverterInitData.ClientId, Logger, sunSpecRegisterProvider ?? SunSpecRegisterProvider.Instance);
            _inverterInitSunSpecData = inverterInitSunSpecData;
            InverterPropertyProvider = inverterPropertyProvider ?? HardwareInverter.SunSpec.Provider.InverterPropertyProvider.Instance;
            InverterPropertyReader = inverterPropertyReader;
            InverterStatusEvaluation = inverterStatusEvaluation ?? new InverterStatusEvaluation();

            // Each log is built with a first level and a Debug level; the error logs use Error and
            // the two state logs use Info.
            _eventReadErrorLog = new OneTimeLog(Logger, OneTimeLog.LogLevel.Error, OneTimeLog.LogLevel.Debug);
            _statusReadErrorLog = new OneTimeLog(Logger, OneTimeLog.LogLevel.Error, OneTimeLog.LogLevel.Debug);
            _serialNumberReadErrorLog = new OneTimeLog(Logger, OneTimeLog.LogLevel.Error, OneTimeLog.LogLevel.Debug);
            _firmwareVersionReadErrorLog = new OneTimeLog(Logger, OneTimeLog.LogLevel.Error, OneTimeLog.LogLevel.Debug);
            _acMeterDataReadErrorLog = new OneTimeLog(Logger, OneTimeLog.LogLevel.Error, OneTimeLog.LogLevel.Debug);
            _eventStatusInfoLog = new OneTimeLog(Logger, OneTimeLog.LogLevel.Info, OneTimeLog.LogLevel.Debug);
            _stateInfoLog = new OneTimeLog(Logger, OneTimeLog.LogLevel.Info, OneTimeLog.LogLevel.Debug);

            Logger.Info($"Inverter {inverterInitData.Manufacturer}-{inverterInitData.InverterModelName} uses: {inverterInitSunSpecData}");
        }

        ~GenericInverterSunSpec()
        {
            Dispose(false);
        }

        protected override void Dispose(bool disposing)
        {
            // The reader's properties are cleared before the base class releases the scheduler and
            // the connection.
            if (disposing)
            {
                // dispose managed resources
                ClearPropertyHandlers();
            }

            // Call base class implementation.
            base.Dispose(disposing);
        }

        private void ClearPropertyHandlers()
        {
            // Null-conditional, because the reader does not exist until InitPropertyHandlers has
            // run.
            InverterPropertyReader?.RemoveAll();
        }

        private void InitPropertyHandlers()
        {
            // ReadRegisters is passed as a delegate, so property reads go through the base class's
            // Connected gate and per-address error reporting, with handleCommError left at true.
            InverterPropertyReader ??= new InverterPropertyReader(
                InverterInitData.Slot,
                ReadRegisters,
                SunSpec,
                InverterPropertyProvider, null);


            // The five shared property names go to the reader, and any other name goes to the
            // subclass hook; for example, a property added in ChildInitRequiredProperties goes to
            // ChildInitPropertyHandlers.
            foreach (var supportedProperty in RequiredProperties)
            {
                switch (supportedProperty.Name)
                {
                    case PropertyName.Event:
                    case PropertyName.InverterStatus:
                    case PropertyName.FirmwareVersion:
                    case PropertyName.SerialNumber:
                    case PropertyName.MeterData:
                        InverterPropertyReader.AddProperty(supportedProperty.Name);
                        break;
                    default:
                        ChildInitPropertyHandlers(supportedProperty.Name);
                        break;
                }
            }

            Logger.Info("Property handlers were initialized.");
        }

        protected abstract void ChildInitPropertyHandlers(PropertyName propertyName);

        private void InitRequiredProperties()
        {
            // Event is wrapped as an OptionalProperty, unlike InverterStatus and the properties
            // added below.
            RequiredProperties = new List<SupportedProperty>
            {
                new OptionalProperty(PropertyName.Event),
                new(PropertyName.InverterStatus)
            };

            // Subscribers are checked at this moment, so an event subscribed later adds no
            // property until the next availability check.
            if (FirmwareVersionChanged != null)
            {
                RequiredProperties.Add(new SupportedProperty(PropertyName.FirmwareVersion));
            }

            if (SerialNumberChanged != null)
            {
                RequiredProperties.Add(new SupportedProperty(PropertyName.SerialNumber));
            }

            // Any one of the six meter events is enough to require MeterData; the same test
            // decides the meter polling job.
            if (MeterCurrentL1Changed != null ||
                MeterCurrentL2Changed != null ||
                MeterCurrentL3Changed != null ||
                MeterPowerL1Changed != null ||
                MeterPowerL2Changed != null ||
                MeterPowerL3Changed != null)
            {
                RequiredProperties.Add(new SupportedProperty(PropertyName.MeterData));
            }

            // Subclass properties are appended after the base ones.
            ChildInitRequiredProperties();
        }

        protected abstract void ChildInitRequiredProperties();

        protected override void SetupPolling()
        {
            // The conditions match InitRequiredProperties, so a property is polled only if it was
            // also requested for discovery.
            if (FirmwareVersionChanged != null)
            {
                // request firmware once every 20 seconds
                Scheduler.Add(ReadFirmwareVersion, TimeSpan.FromSeconds(20));
            }

            if (SerialNumberChanged != null)
            {
                // request serial number once every 20 seconds
                Scheduler.Add(ReadSerialNumber, TimeSpan.FromSeconds(20));
            }

            // request error event every 5 seconds
            Scheduler.Add(ReadInternalErrorState, TimeSpan.FromSeconds(5));

            if (MeterCurrentL1Changed != null ||
                MeterCurrentL2Changed != null ||
                MeterCurrentL3Changed != null ||
                MeterPowerL1Changed != null ||
                MeterPowerL2Changed != null ||
                MeterPowerL3Changed != null)
            {
                // request AC meter-Data every 5 seconds
                Scheduler.Add(ReadMeterData, TimeSpan.FromSeconds(5));
            }
        }

        public override void CheckComponentAvailability()
        {
            try
            {
                // Lets discovery reads pass the Connected gate in ReadRegisters; the finally block
                // clears the flag again even when discovery throws.
                RunAvailabilityCheck = true;
                InitRequiredProperties();

                // Discovery reads pass handleCommError false, so probing registers does not set or
                // clear per-address communication errors.
                if (!SunSpec.Discovery(_inverterInitSunSpecData.SunSpecStartRegister, RequiredProperties,
                        // special ReadRegisters for Discovery phase, no communication error handling
                        (clientId, address, size) =>
                            ReadRegisters(clientId, address, size, false)))
                {
                    throw new ComponentNotIdentifiableException("No SunSpec compatible inverter found.");
                }

                // The reader is only built once discovery has succeeded.
                InitPropertyHandlers();
            }
            finally
            {
                RunAvailabilityCheck = false;
            }
        }

        protected override void CallOnStopPolling()
        {
            // Stopping polling empties the reader, and the next CheckComponentAvailability adds
            // the properties again.
            ClearPropertyHandlers();
        }

        private void ReadFirmwareVersion()
        {
            // The event fires even after a failed read, and a null or empty value is sent as "-".
            if (!InverterPropertyReader.TryReadProperty<string>(PropertyName.FirmwareVersion, out var firmwareString))
            {
                _firmwareVersionReadErrorLog.Log("Failed get firmware version, so it is set to default");
            }
            else
            {
                _firmwareVersionReadErrorLog.Reset();
            }

            FirmwareVersionChanged?.Invoke(this,
                new FirmwareVersionEventArgs(new FirmwareVersion(string.IsNullOrEmpty(firmwareString) ? "-" : firmwareString)));
        }

        private void ReadSerialNumber()
        {
            if (!InverterPropertyReader.TryReadProperty<string>(PropertyName.SerialNumber, out var serialNumber))
            {
                _serialNumberReadErrorLog.Log("Failed get serial number, so it is set to default");
            }
            else
            {
                _serialNumberReadErrorLog.Reset();
            }

            // The serial number event also fires after a failed read, with whatever value
            // serialNumber holds.
            var sn = new SerialNumber(serialNumber);

            SerialNumberChanged?.Invoke(
                this, new SerialNumberEventArgs(sn.KnxValue));
        }

        /// <summary>
        ///     Reads the inverter event register and a simplified overview of global states
        /// </summary>
        private void ReadInternalErrorState()
        {
            // Event and status are read first, and then the subclass combines both into one
            // status.
            var eventState = ReadInverterEvent();
            var statusValue = ReadInverterStatus();
            var status = EvaluateInverterStatusCondition(eventState, statusValue);

            StatusChanged?.Invoke(this, new InverterStatusEventArgs(status));

            // Try being compatible with SMAs new attempt on status value.
            var errorState = (status == InverterStatus.Fault);

            InverterErrorChanged?.Invoke(this, new InverterErrorEventArgs(errorState));

            if (errorState)
            {
                ErrorHandlerDelegates.SetError(FunctionUnspecificErrors.SolarInverterSpecificError);
            }
            else
            {
                ErrorHandlerDelegates.UnsetError(FunctionUnspecificErrors.SolarInverterSpecificError);
            }
        }

        /// <summary>
        /// Returns null when the event cannot be read, true when any bit is set, and false
        /// otherwise.
        /// </summary>
        private bool? ReadInverterEvent()
        {
            if (!InverterPropertyReader.TryReadProperty<BitArray>(PropertyName.Event, out var eventBitArray))
            {
                _eventReadErrorLog.Log("Failed get internal error state, so it is set to default.");
                return null;
            }
            _eventReadErrorLog.Reset();

            var eventState = eventBitArray.Cast<bool>().Contains(true);

            if (eventState)
            {
                // The bits are packed into one int for the log line; for example, bits 0 and 3 set
                // give the value 9.
                var ba = new int[1];
                eventBitArray.CopyTo(ba, 0);
                _eventStatusInfoLog.Log($"Inverter event value is {ba[0]}");
            }
            else
            {
                _eventStatusInfoLog.Reset();
            }
            return eventState;
        }

        private InverterStatus ReadInverterStatus()
        {
            // An unreadable status becomes InverterStatus.Unknown.
            if (!InverterPropertyReader.TryReadProperty<InverterStatus>(PropertyName.InverterStatus, out var statusValue))
            {
                _statusReadErrorLog.Log("Failed get inverter status, so it is set to default.");
                return InverterStatus.Unknown;
            }
            _statusReadErrorLog.Reset();

            // Only Fault is logged at the Info level, and any other status re-arms that log.
            if (statusValue == InverterStatus.Fault)
            {
                _stateInfoLog.Log($"Inverter status value is {statusValue:G}");
            }
            else
            {
                _stateInfoLog.Reset();
            }

            return statusValue;
        }

        /// <summary>
        /// Receives null when the event was unreadable and Unknown when the status was unreadable.
        /// </summary>
        protected abstract InverterStatus EvaluateInverterStatusCondition(bool? internalError,
            InverterStatus currentStatus);

        private void ReadMeterData()
        {
            if (!InverterPropertyReader.TryReadProperty<MeterData>(PropertyName.MeterData, out var meter))
            {
                _acMeterDataReadErrorLog.Log("Failed get meter data, so it is set to default");
            }
            else
            {
                _acMeterDataReadErrorLog.Reset();
            }

            // Splits the meter data into three phase currents and three real power values, even
            // when the read failed.
            PrepareMeterData.GetCurrentAndRealPowerValues(meter,
                out var currentL1,
                out var currentL2,
                out var currentL3,
                out var powerL1,
                out var powerL2,
                out var powerL3);

            // Each event fires only when it has subscribers.
            MeterCurrentL1Changed?.Invoke(this, new CurrentEventArgs(currentL1));
            MeterCurrentL2Changed?.Invoke(this, new CurrentEventArgs(currentL2));
            MeterCurrentL3Changed?.Invoke(this, new CurrentEventArgs(currentL3));
            MeterPowerL1Changed?.Invoke(this, new PowerEventArgs(powerL1));
            MeterPowerL2Changed?.Invoke(this, new PowerEventArgs(powerL2));
            MeterPowerL3Changed?.Invoke(this, new PowerEventArgs(powerL3));
        }
    }
}
