/*
 * Sets the app up in two steps: the loader entry builds the production error handlers, device
 * managers and senders, and the injectable overload stores them in fields, reads the ETS
 * parameters and builds devices, load management and eventing in a fixed order. Neither method
 * lets an exception out; failures end up as initialization errors on the gateway error handler,
 * chosen by exception type. A slot whose device cannot be built gets a per-slot configuration
 * error and a null placeholder in its manager's collection, and the remaining setup is then
 * skipped. Communication is switched on only after every step has passed.
 */
using System;
using System.Linq;
using ErrorHandler;
using ErrorHandler.Errors;
using ErrorHandler.Interfaces;
using FentaTo.DataTypes.Enums;
using FentaTo.DataTypes.Structs;
using FentaTo.ETSConfiguration;
using FentaTo.Events;
using FentaTo.Exceptions;
using FentaTo.Extensions;
using HardwareComponents.ChargePoints;
using IPelviViaLoaderInterfaces;
using LoadManagementPv;
using LoadManagementPv.Interfaces;
using UnitValues;

namespace FentaTo
{
    /// <summary>
    /// Start of the app: creates the production objects, reads the ETS configuration and wires
    /// everything before <see cref="Run"/>.
    /// </summary>
    public partial class PelviVia
    {
        /// <summary>
        /// Loader entry point. Creates the real managers and error handlers and hands them to the
        /// injectable overload. No exception leaves this method.
        /// </summary>
        public void Init(IPelviViaConnector pelviViaConn)
        {
            try
            {
                // Slot numbers start at 1, so array position i holds the handler of slot i + 1;
                // with five charge points, positions 0 to 4 hold slots 1 to 5.
                ErrorHandlerChargePoint[] chargePointErrorHandlers = Enumerable.Range(1, (int)IDeviceConfigService.CountOfChargePoints)
                                                                               .Select(slot => new ErrorHandlerChargePoint((uint)slot)).ToArray();
                // The solar handlers are cast to IErrorHandlerInverter so the array gets the
                // interface element type; the single battery inverter handler gets slot number 1.
                var errorHandlers = new ZalveLorIIErrorHandlers
                                    {
                                        Gateway = new ErrorHandlerGateway(),
                                        ChargePoints = chargePointErrorHandlers,
                                        SolarInverters = Enumerable.Range(1, (int)IDeviceConfigService.CountOfSolarInverter)
                                                                   .Select(slot => (IErrorHandlerInverter)new ErrorHandlerInverter((uint)slot)).ToArray(),
                                        BatteryInverter = new ErrorHandlerInverter(1)
                                    };
                foreach (ErrorHandlerChargePoint chargePointErrorHandler in chargePointErrorHandlers)
                {
                    // Each charge point handler's invalid-current event is also delivered to the
                    // gateway handler, so the one gateway handler hears it from every slot.
                    chargePointErrorHandler.LoadManagementInvalidCurrentChanged += errorHandlers.Gateway.HandleLoadManagementInvalidCurrentEvent;
                }

                // One shared manager: the charge point manager disposes it on exit.
                var commManager = new ModbusCommunicationManager.ModbusCommunicationManager(settings => CreateSerialPortConnection(settings, pelviViaConn.SerialPortName),
                                                                                            CreateTcpClientConnection);

                // Both managers share the one communication manager and the connector's IsCoActive
                // check; values given to the KNX sender are written to the connector through
                // WriteValueWrapper.
                Init(pelviViaConn, new ChargePointManager(pelviViaConn.IsCoActive, commManager), new InverterManager(pelviViaConn.IsCoActive, commManager),
                     new ChargePointValueProcessor(), errorHandlers, new KnxValueSender((co, value) => WriteValueWrapper(pelviViaConn, co, value)),
                     new LoadManagerFactory());
            }
            catch (Exception e)
            {
                // Nothing may escape to the loader, so any exception from building the objects or
                // from the overload is only logged as fatal.
                Logger.Fatal("Init failed.", e);
            }
        }

        /// <summary>
        /// Reads the configuration and sets everything up. Configuration errors are recorded as
        /// initialization errors, so <see cref="Run"/> starts with communication disabled.
        /// </summary>
        public void Init(IPelviViaConnector pelviViaConn, IChargePointManager chargePointManager, IInverterManager inverterManager,
                         IChargePointValueProcessor chargePointValueProcessor, ZalveLorIIErrorHandlers errorHandlers,
                         IKnxValueSender knxValueSender, ILoadManagerFactory loadManagerFactory, IKnxValueSenderCoDependent knxValueSenderCoDependent)
        {
            Logger.Info("Init starts.");
            // The fields are set before the try block because RecordInitializationError reads
            // _errorHandlers, which must already be assigned when any later step throws.
            _appConnector = pelviViaConn;
            _chargePointManager = chargePointManager;
            _inverterManager = inverterManager;
            _chargePointValueProcessor = chargePointValueProcessor;
            _errorHandlers = errorHandlers;
            _knxValueSender = knxValueSender;
            _knxValueSenderCoDependent = knxValueSenderCoDependent;

            try
            {
                SetupEarlyErrorEventing();

                var etsConfiguration = new EtsConfiguration();
                etsConfiguration.ReadConfig(pelviViaConn.GetNumberParameter, pelviViaConn.GetIpParameter, pelviViaConn.GetTextParameter);
                _currentPdbVersion = etsConfiguration.PdbVersion;
                // The battery inverter counts only when PV is enabled as well: UseBatteryInverter
                // true with PvEnabled false gives false.
                _useBatteryInverter = etsConfiguration.EtsCommon.UseBatteryInverter && etsConfiguration.EtsCommon.PvEnabled;
                try
                {
                    // A failure here is only logged as a warning and setup goes on, so it never
                    // becomes an initialization error.
                    pelviViaConn.SetRS485Termination(etsConfiguration.EtsCommon.ActivateRtuTermination);
                }
                catch (Exception e)
                {
                    // Hosts without the termination switch (e.g. a development machine) refuse it.
                    Logger.Warn($"RS485 termination not set: {e.Message}");
                }

                // Zero charge points records an error but does not stop setup; the later steps
                // still run, with no charge points.
                if (etsConfiguration.EtsCommon.CountOfChargePoints == 0)
                {
                    _errorHandlers.Gateway.SetInitializationError(InitializationErrors.NoChargerConfigured);
                }

                // Timers first: values subscribe to their timer when they are set up.
                _timers.SetupCyclicTimers(etsConfiguration.EtsCommon.SendingBehaviors);
                SetupKnxConverters(etsConfiguration.EtsCommon);

                // Slot configuration errors must be recorded before error eventing starts the
                // charge point handlers.
                bool devicesValid = CreateDevices(etsConfiguration);
                // Error eventing is set up before the validity check, so it exists whether or not
                // the devices are valid.
                SetupErrorEventing(etsConfiguration);

                if (!devicesValid)
                {
                    // Returning here skips load management, status eventing and value
                    // initialization and leaves _disabledCommunication untouched.
                    return;
                }

                // Consumers, boost handling and the load manager are built only when load
                // management is enabled in ETS; otherwise this method never assigns them.
                if (etsConfiguration.EtsLoadManagement.IsEnabled)
                {
                    SetupConsumersAndLoadManagement(loadManagerFactory, etsConfiguration);
                }

                SetupStatusEventing(etsConfiguration);

                _valueInitializationHandler = new ValueInitializationHandler(pelviViaConn);
                SetupCosForInitialization();

                // Cleared last, so an exception in any step above leaves this line unreached and
                // communication not enabled by this call.
                _disabledCommunication = false;
                Logger.Info("Init done.");
            }
            catch (DynamicLoadManagementMissingCOsException e)
            {
                // Catch order matters: the two specific exceptions map to their own errors, and
                // every other exception becomes ContactSupport.
                RecordInitializationError(InitializationErrors.DynamicLoadManagementMissingAssociation, e);
            }
            catch (InvalidInverterMeterConfigException e)
            {
                RecordInitializationError(InitializationErrors.InverterConfigInvalid, e);
            }
            catch (Exception e)
            {
                RecordInitializationError(InitializationErrors.ContactSupport, e);
            }
        }

        /// <summary>
        /// Logs first, then records the error on the gateway; a failure while recording is caught
        /// and logged so the exception never leaves Init.
        /// </summary>
        private void RecordInitializationError(InitializationErrors error, Exception exception)
        {
            Logger.Fatal($"Init failed with {error}.", exception);
            try
            {
                _errorHandlers.Gateway.SetInitializationError(error);
            }
            catch (Exception e)
            {
                Logger.Fatal("Initialization error could not be recorded.", e);
            }
        }

        /// <summary>
        /// Creates charge points and inverters. Returns false when a slot has a configuration
        /// error; that error is then recorded on the slot and on the gateway.
        /// </summary>
        private bool CreateDevices(EtsConfiguration etsConfiguration)
        {
            // Each manager is created in its own try, so inverters are still created when charge
            // point creation threw; only ComponentConfigException is caught here, any other
            // exception reaches Init's catch and becomes ContactSupport.
            bool valid = true;
            try
            {
                // Both factories pick the handler by slot.ToIndex, so a charge point and its
                // external meter report to the same slot handler.
                _chargePointManager.CreateChargePoints(etsConfiguration,
                                                        slot => new ChargePointErrorDelegate(_errorHandlers.ChargePoints[slot.ToIndex]),
                                                        slot => new ExternalElectricMeterErrorDelegate(_errorHandlers.ChargePoints[slot.ToIndex]));
            }
            catch (ComponentConfigException e)
            {
                RecordSlotConfigurationErrors(e);
                valid = false;
            }

            try
            {
                // A device with a solar slot reports to that slot's solar handler, one with a
                // battery slot to the single battery handler; a missing slot passes null.
                _inverterManager.CreateInverters(etsConfiguration,
                                                 (solarSlot, batterySlot) => new InverterErrorDelegate(solarSlot is { } slot ? _errorHandlers.SolarInverters[slot.ToIndex] : null,
                                                                                                       batterySlot.HasValue ? _errorHandlers.BatteryInverter : null));
            }
            catch (ComponentConfigException e)
            {
                RecordSlotConfigurationErrors(e);
                valid = false;
            }

            // A slot whose creation threw has no key; later lookups by index expect one per slot.
            for (uint i = 0; i < IDeviceConfigService.CountOfChargePoints; i++)
            {
                // TryAdd keeps entries already present, so only missing keys get null; with
                // devices at indexes 0 and 2, the charge point collection gains null at 1, 3 and
                // 4.
                _chargePointManager.ChargePointEntryCollection.TryAdd(i, null);
            }

            for (uint i = 0; i < IDeviceConfigService.CountOfSolarInverter; i++)
            {
                _inverterManager.SolarInverterEntryCollection.TryAdd(i, null);
            }

            for (uint i = 0; i < IDeviceConfigService.CountOfBatteryInverter; i++)
            {
                _inverterManager.BatteryInverterEntryCollection.TryAdd(i, null);
            }
            return valid;
        }

        private void RecordSlotConfigurationErrors(ComponentConfigException exception)
        {
            // The message is logged once per exception; then each listed component is marked on
            // its slot handler and on the gateway.
            Logger.Error(exception.Message);
            foreach (ConfigErrorComponent component in exception.SlotsWithConfigError)
            {
                uint index = component.Slot.ToIndex;
                switch (component.ErrorHardwareComponent)
                {
                    case HardwareComponent.ChargePoint:
                        _errorHandlers.ChargePoints[index].SetChargePointConfigurationError();
                        _errorHandlers.Gateway.SetInitializationError(InitializationErrors.ChargerConfigInvalid);
                        break;
                    // External meter errors land on the charge point handler of the same slot,
                    // marked separately from charger errors.
                    case HardwareComponent.ExternalElectricMeter:
                        _errorHandlers.ChargePoints[index].SetExternalElectricMeterConfigurationError();
                        _errorHandlers.Gateway.SetInitializationError(InitializationErrors.ExternalElectricMeterConfigInvalid);
                        break;
                    // Inverter errors go to the solar inverter handler at that index; component
                    // types not listed in this switch are not marked at all.
                    case HardwareComponent.Inverter:
                        _errorHandlers.SolarInverters[index].SetInverterConfigurationError();
                        _errorHandlers.Gateway.SetInitializationError(InitializationErrors.InverterConfigInvalid);
                        break;
                }
            }
        }

        /// <summary>
        /// Makes one consumer and one boost manager per created charge point, then the load
        /// manager, whose active charging mode is reported on the charging-mode state CO.
        /// </summary>
        private void SetupConsumersAndLoadManagement(ILoadManagerFactory loadManagerFactory, EtsConfiguration etsConfiguration)
        {
            // Null entries are the placeholders CreateDevices adds for slots that were not
            // created, so they get no consumer and no boost manager.
            foreach ((uint index, ChargePointEntry? entry) in _chargePointManager.ChargePointEntryCollection)
            {
                if (entry == null)
                {
                    continue;
                }

                SlotNumber slot = SlotNumber.FromIndex(index);
                EtsChargePoint chargePointConfig = etsConfiguration.EtsChargePoints[index];
                var chargePoint = entry.Value.ChargePoint;

                // OnePhase gives SinglePhase; any other setting gives ThreePhase.
                _electricalConsumers[slot] = new ElectricalConsumerChargepoint(slot, chargePointConfig.Order,
                                                                               chargePointConfig.MaxNumberOfPhases == EtsChargePoint.ChargePointNumberOfPhases.OnePhase
                                                                                   ? SelectablePhases.SinglePhase
                                                                                   : SelectablePhases.ThreePhase,
                                                                               chargePointConfig.IsPhaseSwitchingPossible, chargePoint, _errorHandlers.ChargePoints[index]);
                _initialPriorityState[slot] = chargePointConfig.IsPrioritized;

                var boostResetManager = new BoostResetManager(slot);
                // The callback reads _loadManager when it runs, and _loadManager is only assigned
                // by SetupLoadManagement after this loop, so the null-conditional call does
                // nothing for a state change that comes before then.
                boostResetManager.SetBoostStateAction((state, refreshPersistence) =>
                                                      {
                                                          bool isActive = state == BoostState.Active;
                                                          _loadManager?.SetConsumerBoostState(slot, isActive);
                                                          // The status CO is the channel-relative boost status
                                                          // CO turned into an absolute CO for this slot index.
                                                          _knxValueSender?.SetValue(CoConversions.RelCoToAbsCo(CoChargePoint.CoStatusBoost, index), isActive);
                                                          // The control CO holds the state that is read back at the next start.
                                                          if (refreshPersistence)
                                                          {
                                                              WriteValueWrapper(_appConnector, CoConversions.RelCoToAbsCo(CoChargePoint.CoControlBoost, index), isActive);
                                                          }
                                                      });
                chargePoint.CarConnectionChanged += boostResetManager.OnCarConnection;
                chargePoint.ChargingCompletedStateChanged += boostResetManager.OnChargingCompletedState;
                _boostResetManagers[slot] = boostResetManager;
            }

            // Runs after the loop, so the load manager gets every consumer built above.
            SetupLoadManagement(ref loadManagerFactory, etsConfiguration, _electricalConsumers.Values.ToList());
            // Subscribed once the load manager exists; each mode change is sent to the
            // charging-mode state CO as its KNX value.
            _loadManager.ActiveChargingModeChanged += mode => _knxValueSender?.SetValue((uint)CoDynamicLoadManagement.ChargingModeState, mode.ToKnxValue());
        }
    }
}
