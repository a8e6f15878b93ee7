/*
 * Bridges a KNX bus connector to charge points, solar and battery inverters and a PV load manager.
 * Bus values become device and load-manager calls, and device events become bus values. The
 * constructor builds timers, the LED manager, the receiving queue and two schedulers. Init then
 * wires in collaborators and configuration, Run starts error eventing, device connections and the
 * scheduled load-manager steps, and Exit stops and releases them, so the calls must come in that
 * order. Incoming values enter through OnValueReceived, are converted and queued, and the queue
 * hands them to HandleRequest, which dispatches by CO. The Setup methods subscribe to device and
 * error-handler events and register each status CO with the value sender, sharing converters,
 * cyclic timers and the _disabledCommunication flag.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using FentaTo.Converters;
using FentaTo.Exceptions;
using FentaTo.Extensions;
using FentaTo.Events;
using ErrorHandler.Events;
using ErrorHandler.Interfaces;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Extensions;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using HardwareInverter.Events;
using HardwareInverter.Interfaces;
using IPelviViaLoaderInterfaces;
using log4net;
using LoadManagementPv;
using LoadManagementPv.Enums;
using LoadManagementPv.Extensions;
using LoadManagementPv.Interfaces;
using LoadManagementPv.Structs;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.IO.Adapter;
using ModbusCommunicationManager.Settings;
using Schedulers;
using Timers;
using UnitValues;

namespace FentaTo
{
    public partial class PelviVia : IPelviViaV2, IReceivingQueueHandler
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(PelviVia));

        /// <summary>
        /// Connector to the hosting runtime. It answers IsCoActive for every association check,
        /// receives early error values through WriteValueWrapper and receives the run LED code
        /// forwarded from the LED manager. Exit sets it to null.
        /// </summary>
        private IPelviViaConnector _appConnector;
        /// <summary>
        /// Holds ChargePointEntryCollection, indexed by zero-based slot index, whose entries are
        /// null for empty slots. It also resolves an absolute CO to its charge point, slot index
        /// and relative CO through GetChargePointForCo. Run, Exit and the setup loops skip null
        /// entries.
        /// </summary>
        private IChargePointManager _chargePointManager;
        /// <summary>
        /// Holds the solar and battery inverter entry collections, indexed the same zero-based way.
        /// A battery entry may carry a HybridSolarSlot that points at a solar entry, which changes
        /// how that battery is connected, stopped and fed to the load manager.
        /// </summary>
        private IInverterManager _inverterManager;
        /// <summary>
        /// Supplies the ChargePointOperation delegates for charge point COs that
        /// HandleAsChargePointRequest does not handle itself, and is told the KNX current unit in
        /// SetupKnxConverters. Exit sets it to null, and a null processor makes those default-case
        /// requests do nothing.
        /// </summary>
        private IChargePointValueProcessor _chargePointValueProcessor;
        /// <summary>
        /// Shared cyclic timers. FaultTimer, CurrentPowerTimer and TemperatureTimer are handed to
        /// value settings, EnableCyclicTimer switches them to auto-reset, Run starts them all and
        /// Exit resets them before anything else is torn down.
        /// </summary>
        private readonly KnxCyclicTimers _timers;
        private IKnxValueSender _knxValueSender;
        /// <summary>
        /// Second sender for values whose sending depends on another CO. The temperature alert goes
        /// out through it, filtered on the state of the internal temperature CO, and every value
        /// sent by _knxValueSender is passed on to it.
        /// </summary>
        private IKnxValueSenderCoDependent _knxValueSenderCoDependent;
        /// <summary>
        /// Receives gateway, charge point and inverter LED codes and raises its own LedCodeChanged.
        /// SetupEarlyErrorEventing forwards that event to the connector's run LED.
        /// </summary>
        private readonly ILedManager _ledManager;
        /// <summary>
        /// May be null, in which case calls made through ?. are skipped. CreateLoadManagerInstance
        /// assigns it with ??=, so an instance injected through the constructor is kept and the
        /// factory is not called.
        /// </summary>
        private ILoadManagerPv _loadManager;
        /// <summary>
        /// Two schedulers run at LoadManagerPv.DurationBetweenSteps: one drives the load manager
        /// calculation steps, the other the emergency interruption supervisor. Exit stops and
        /// disposes both before the load manager is disposed.
        /// </summary>
        private IScheduler _loadManagerScheduler;
        private IScheduler _loadManagerSupervisorScheduler;
        /// <summary>
        /// Error handler set with a gateway handler, a handler per charge point slot and per solar
        /// inverter slot, and an optional battery handler. Each is started in Run, and
        /// SetupErrorEventing bridges them to KNX status COs and LED codes.
        /// </summary>
        private ZalveLorIIErrorHandlers _errorHandlers;

        /// <summary>
        /// Starts true, so a bare instance ignores every incoming value. The injecting constructor
        /// clears it, and Run sets it again when the gateway reports an initialization error. While
        /// it is true, OnValueReceived returns at once and Run disables every device and the load
        /// manager.
        /// </summary>
        private bool _disabledCommunication = true;
        /// <summary>
        /// Collects the COs whose values are initialized at startup; see SetupCosForInitialization.
        /// Run calls ExecuteInitialization after the receiver has been started, and Exit drops the
        /// reference.
        /// </summary>
        private ValueInitializationHandler _valueInitializationHandler;
        /// <summary>
        /// Queue between OnValueReceived and HandleRequest. Run sets it to null when communication
        /// is disabled, and Exit sets it to null after stopping it, so Exit checks for null before
        /// calling Stop.
        /// </summary>
        private IReceivingQueue _receivingQueue;
        /// <summary>
        /// Outgoing converters from typed current, power and energy to the encoding of the
        /// configured DPT codes. SetupKnxConverters builds them; they are used both to encode
        /// threshold defaults during setup and inside event handlers at runtime.
        /// </summary>
        private CurrentValueToKnxValue _currentToKnxConverter;
        private PowerValueToKnxValue _powerToKnxConverter;
        private EnergyValueToKnxValue _energyToKnxConverter;
        /// <summary>
        /// Incoming converters from KNX values to typed values, applied by OnValueReceived before
        /// queuing. The current and power ones are built in SetupDlmInputConverter only for dynamic
        /// load management unless injected. The energy one is rebuilt in SetupKnxConverters from
        /// the same DPT code as its outgoing counterpart.
        /// </summary>
        private KnxValueToCurrentValue _dlmCurrentConverter;
        private KnxValueToPowerValue _dlmPowerConverter;
        private KnxValueToEnergyValue _knxToEnergyConverter;
        /// <summary>
        /// One modifier per phase, all built with the same inverted-sign and extra feed-in flags.
        /// TryHandleAsDlmRequest passes each phase's power or feed-in value through its modifier
        /// via ?., so a missing modifier yields null.
        /// </summary>
        private PowerValueInputModifier _powerInputModifierL1;
        private PowerValueInputModifier _powerInputModifierL2;
        private PowerValueInputModifier _powerInputModifierL3;
        /// <summary>
        /// Priority per slot, read once in Run. A slot missing from the map counts as not
        /// prioritized.
        /// </summary>
        private readonly Dictionary<SlotNumber, bool> _initialPriorityState = new Dictionary<SlotNumber, bool>();
        /// <summary>
        /// Consumers keyed by slot. Exit disposes every one of them after the load manager has been
        /// disposed.
        /// </summary>
        private readonly Dictionary<SlotNumber, IElectricalConsumer> _electricalConsumers = new Dictionary<SlotNumber, IElectricalConsumer>();
        /// <summary>
        /// One boost reset manager per slot. Run forces each configured slot to Inactive, the boost
        /// control CO switches it, and Exit detaches it from its charge point's
        /// CarConnectionChanged and ChargingCompletedStateChanged events.
        /// </summary>
        private readonly IDictionary<SlotNumber, IBoostResetManager> _boostResetManagers = new Dictionary<SlotNumber, IBoostResetManager>();
        /// <summary>
        /// When false, the battery error handler, battery connections, battery status eventing,
        /// battery error COs and battery teardown are all skipped.
        /// </summary>
        private bool _useBatteryInverter;
        /// <summary>
        /// Compared against PdbVersionWithPv in IsPvSupportedInCurrentPdb. That decides whether DLM
        /// power COs are required, which meter type the current converter uses and whether smart
        /// meter power is derived from received current.
        /// </summary>
        private int _currentPdbVersion;

        /// <summary>
        /// Current style version that is provided by the Pdb.
        /// </summary>
        public int CurrentPdbVersion
        {
            // The init accessor lets the version be set only in an object initializer. It is read
            // only through IsPvSupportedInCurrentPdb.
            get => _currentPdbVersion;
            init => _currentPdbVersion = value;
        }

        /// <summary>
        /// Gives information if a Pv is allowed to be configured.
        /// Depends on the pdb style version.
        /// </summary>
        private bool IsPvSupportedInCurrentPdb { get => _currentPdbVersion >= ETSConfiguration.EtsConfiguration.PdbVersionWithPv; }

        /// <summary>
        /// Default constructor. Injections for testing.
        /// </summary>
        public PelviVia()
            : this(null, null, null, null, null, null, null, null, null, null)
        {
        }

        /// <summary>
        /// Default constructor. Injections for testing.
        /// </summary>
        public PelviVia(KnxCyclicTimers cyclicTimer = null, ILedManager ledManager = null, IReceivingQueue receivingQueue = null,
                      IScheduler loadManagerScheduler = null, IScheduler loadManagerSupervisorScheduler = null,
                      ILoadManagerPv loadManager = null,
                      KnxValueToCurrentValue currentConverter = null, KnxValueToPowerValue powerConverter = null, KnxValueToEnergyValue energyConverter = null,
                      IChargePointManager cpManager = null)
        {
            // The factory lambda receives a sending behavior type but ignores it, so whichever
            // type is asked for, a new plain Timer is created.
            _timers = cyclicTimer ?? new KnxCyclicTimers(sendingBehaviorType =>
                                                             new global::Timers.Timer());
            // Each collaborator that is not injected gets a default instance. The receiving queue
            // and the two schedulers are created with the names given here.
            _ledManager = ledManager ?? new LedManager();
            _receivingQueue = receivingQueue ?? new ReceivingQueue("KnxReceiver");
            _loadManagerScheduler = loadManagerScheduler ?? new Scheduler("LM");
            _loadManagerSupervisorScheduler = loadManagerSupervisorScheduler ?? new Scheduler("LM-Supervisor");

            // might be null -->Di can't be used to load loadmanager, convert counting additions since delegate fail
            if (loadManager != null || currentConverter != null || powerConverter != null || energyConverter != null || cpManager != null)
            {
                // Injecting any one of these five clears _disabledCommunication, and all five are
                // copied as given. A test that injects only the charge point manager therefore
                // runs with a null load manager and null DLM converters, which the ?. calls and
                // the NullReferenceException catches in OnValueReceived and HandleRequest are left
                // to handle.
                _loadManager = loadManager;
                _dlmCurrentConverter = currentConverter;
                _dlmPowerConverter = powerConverter;
                _knxToEnergyConverter = energyConverter;
                _chargePointManager = cpManager;
                _disabledCommunication = false;
            }
        }

        /// <summary>
        /// Common error handling for writing communication objects.
        /// </summary>
        private static void WriteValueWrapper(IPelviViaConnector pelviViaConn, uint coId, object value)
        {
            // Any exception from WriteValue is logged with the CO and the value, then swallowed.
            // An error event handler that writes through this wrapper therefore never throws back
            // into the error handler that raised the event. A null connector also ends up here as
            // a logged NullReferenceException.
            try
            {
                pelviViaConn.WriteValue(coId, value);
            }
            catch (Exception e)
            {
                Logger.Error($"Exception on WriteValue for CO {coId} with value `{value}`: {e.Message}");
            }
        }

        /// <summary>
        /// Init the App.
        /// <param name="pelviViaConn">Interface to ISC method calls</param>
        /// <param name="chargePointManager">Method for interacting with the charge points</param>
        /// </summary>
        public void Init(IPelviViaConnector pelviViaConn, IChargePointManager chargePointManager, IInverterManager inverterManager,
                         IChargePointValueProcessor chargePointValueProcessor, ZalveLorIIErrorHandlers errorHandlers,
                         IKnxValueSender knxValueSender, ILoadManagerFactory loadManagerFactory)
        {
            // Forwards to the overload that also takes a co-dependent sender, building one around
            // knxValueSender.SetValue. Binding that method group to a delegate dereferences
            // knxValueSender, so it must not be null here even though later code calls the sender
            // through ?..
            Init(pelviViaConn, chargePointManager, inverterManager, chargePointValueProcessor, errorHandlers,
                 knxValueSender, loadManagerFactory, new KnxValueSenderCoDependent(knxValueSender.SetValue));
        }

        /// <summary>
        /// Maps the configured current DPT code to the unit the charge point value processor should
        /// use. Code 0 gives Ampere, and codes 1 and 2 give MilliAmpere. Any other code throws
        /// ArgumentOutOfRangeException, which aborts SetupKnxConverters before the power and energy
        /// converters are built.
        /// </summary>
        private static CurrentUnit GetCurrentUnitForCurrentDptCode(byte etsCurrentDptCode)
        {
            return etsCurrentDptCode switch
                   {
                       0 => CurrentUnit.Ampere, // same table as CurrentToKnxConverterFactory: 14.019 A, 7.012 mA, 9.021 mA
                       1 => CurrentUnit.MilliAmpere,
                       2 => CurrentUnit.MilliAmpere,
                       _ => throw new ArgumentOutOfRangeException(nameof(etsCurrentDptCode), etsCurrentDptCode, null)
                   };
        }

        /// <summary>
        /// Must run before the status eventing setup, because those methods call these converters
        /// immediately to encode each CO's threshold. It also needs _chargePointValueProcessor to
        /// be set. The energy DPT code feeds both directions, so received charge energy totals are
        /// decoded with the same encoding as the totals sent.
        /// </summary>
        private void SetupKnxConverters(in ETSConfiguration.EtsCommon commonConfig)
        {
            _currentToKnxConverter = CurrentToKnxConverterFactory.Build(commonConfig.CurrentDptCode);
            _chargePointValueProcessor.ConfigureKnxCurrentUnit(GetCurrentUnitForCurrentDptCode(commonConfig.CurrentDptCode));

            _powerToKnxConverter = PowerToKnxConverterFactory.Build(commonConfig.PowerDptCode);

            _energyToKnxConverter = EnergyToKnxConverterFactory.Build(commonConfig.EnergyDptCode);
            _knxToEnergyConverter = KnxToEnergyConverterFactory.Build(commonConfig.EnergyDptCode);
        }

        /// <summary>
        /// Early handler that writes the gateway's last error straight to its CO through the
        /// connector, for errors raised before the value sender exists. SetupErrorEventing removes
        /// it once the sender-based handler is attached.
        /// </summary>
        private void EarlyLastErrorEventing(object sender, LastErrorEventArgs args) => WriteValueWrapper(_appConnector, (uint)DataTypes.Enums.CoGateway.CoStatusGatewayLastErrorMessage, args.Value);

        /// <summary>
        /// Counterpart of the early last-error handler for the error-active flag, written as a bool
        /// through the same wrapper.
        /// </summary>
        private void EarlyActiveErrorEventing(object sender, ErrorCurrentlyActiveEventArgs args) => WriteValueWrapper(_appConnector, (uint)DataTypes.Enums.CoGateway.CoStatusGatewayErrorActive, args.IsActive);

        /// <summary>
        /// ZalveLorII-App entry point, should be called right after <see cref="Init"/>
        /// </summary>
        public void Run()
        {
            // Assumes Init has completed: _errorHandlers, both managers, the timers and, unless
            // communication ends up disabled, the value initialization handler and the receiving
            // queue are all dereferenced below.
            Logger.Info("Run starts.");

            // Only the gateway handler's initial state can disable communication. The charge
            // point, solar and battery handlers below are started without looking at what
            // StartEventing returns.
            InitialState initialState = _errorHandlers.Gateway.StartEventing();
            // Communication stays disabled when the gateway error handler reports an initialization error.
            // Communication is also disabled if Init never cleared the flag set in the
            // constructor.
            _disabledCommunication |= initialState == InitialState.HasInitializationError;

            // Loops over the fixed slot counts from IDeviceConfigService, not the configured
            // counts, so every slot's error handler is started even for empty slots.
            // _errorHandlers must therefore hold at least that many entries.
            for (uint i = 0; i < IDeviceConfigService.CountOfChargePoints; i++)
            {
                _errorHandlers.ChargePoints[(int)i].StartEventing();
            }

            for (uint i = 0; i < IDeviceConfigService.CountOfSolarInverter; i++)
            {
                _errorHandlers.SolarInverters[(int)i].StartEventing();
            }

            if (_useBatteryInverter)
            {
                _errorHandlers.BatteryInverter.StartEventing();
            }

            // With communication disabled, every device entry is cleared, so the connecting loops
            // are never reached and StopConnecting in Exit finds nothing to act on. The load
            // manager is also dropped. The cyclic timers are still started after this branch.
            if (_disabledCommunication)
            {
                for (uint i = 0; i < IDeviceConfigService.CountOfChargePoints; i++)
                {
                    _chargePointManager.ChargePointEntryCollection[i] = null;
                }

                for (uint i = 0; i < IDeviceConfigService.CountOfSolarInverter; i++)
                {
                    _inverterManager.SolarInverterEntryCollection[i] = null;
                }

                for (uint i = 0; i < IDeviceConfigService.CountOfBatteryInverter; i++)
                {
                    _inverterManager.BatteryInverterEntryCollection[i] = null;
                }

                // Because the load manager is dropped here, Exit skips its disposal block, and no
                // scheduler action is added in this branch.
                _loadManager = null;
                // The receiver is never started here, so Exit has no receiver to stop.
                _receivingQueue = null;
                Logger.Fatal("Errors during initialization. App started without any functionality enabled.");
            }
            else
            {
                // blocking initial steps
                _chargePointManager.ChargePointEntryCollection.Where(e => e.Value != null).ForEach(e =>
                {
                    uint index = e.Key;
                    SlotNumber slot = SlotNumber.FromIndex(index);
                    // ReSharper disable once PossibleInvalidOperationException
                    bool isSlotPrioritized = _initialPriorityState.ContainsKey(slot) && _initialPriorityState[slot];

                    Logger.Info($"Setting electrical consumer[{slot}] as {(isSlotPrioritized ? "" : "not ")}prioritized.");
                    _loadManager?.SetConsumerPrioState(slot, isSlotPrioritized);
                    _knxValueSender?.SetValue(CoConversions.RelCoToAbsCo(DataTypes.Enums.CoChargePoint.CoStatusPriority, index), isSlotPrioritized);
                    // A missing boost reset manager is logged only when a load manager exists.
                    // Without a load manager the absence is silent.
                    if (_boostResetManagers.TryGetValue(slot, out IBoostResetManager boostResetManager))
                    {
                        boostResetManager.SwitchBoostState(BoostState.Inactive);
                    }
                    else if (_loadManager != null)
                    {
                        Logger.Error($"No registered BoostResetManager for Slot {slot}.");
                    }
                });
                
                Logger.Info("Start KNX receiver");
                // Passes this instance as the handler, so each queued value comes back through
                // HandleRequest. The receiver is already running when the initialization below is
                // executed.
                _receivingQueue.Start(this);

                // Runs the initialization for the COs collected by SetupCosForInitialization: the
                // gateway interruption control, the associated DLM inputs, the charging mode state
                // and the per-charge-point interruption, priority, boost and energy total COs.
                _valueInitializationHandler.ExecuteInitialization();

                // start network connections async for each chargepoint
                Task.WhenAll(
                    _chargePointManager.ChargePointEntryCollection
                        .Where(chargePointEntry => chargePointEntry.Value != null)
                        .Select(chargePointEntry =>
                                    Task.Run(() =>
                                             {
                                                 if (chargePointEntry.Value == null)
                                                 {
                                                     return;
                                                 }

                                                 chargePointEntry.Value.Value.ChargePoint.StartConnecting();
                                             }))
                        .ToList()
                ).GetAwaiter().GetResult();

                // Same blocking pattern for solar inverters, started only after every charge point
                // task has finished.
                Task.WhenAll(
                    _inverterManager.SolarInverterEntryCollection
                        .Where(inverterEntry => inverterEntry.Value != null)
                        .Select(inverterEntry =>
                                    Task.Run(() =>
                                             {
                                                 if (inverterEntry.Value == null)
                                                 {
                                                     return;
                                                 }

                                                 inverterEntry.Value.Value.SolarInverter.StartConnecting();
                                             }))
                        .ToList()
                ).GetAwaiter().GetResult();

                if (_useBatteryInverter)
                {
                    // Battery entries tied to a hybrid solar slot are filtered out here and again
                    // in Exit. StartConnecting and StopConnecting are therefore called only for
                    // stand-alone battery inverters.
                    Task.WhenAll(
                        _inverterManager.BatteryInverterEntryCollection
                            .Where(inverterEntry =>
                                       inverterEntry.Value != null &&
                                       !inverterEntry.Value.Value.HybridSolarSlot.HasValue)
                            .Select(inverterEntry =>
                                        Task.Run(() =>
                                                 {
                                                     if (inverterEntry.Value == null)
                                                     {
                                                         return;
                                                     }

                                                     inverterEntry.Value.Value.BatteryInverter.StartConnecting();
                                                 }))
                            .ToList()
                    ).GetAwaiter().GetResult();
                }

                // The load manager is started before either scheduler, so the first scheduled step
                // or supervisor run finds it already started.
                _loadManager?.Start();

                // Both schedulers get an action timeout equal to their interval. Each action
                // blocks on the async load-manager call with GetAwaiter().GetResult(), so a step
                // completes inside its scheduler callback.
                _loadManagerSupervisorScheduler.ActionTimeoutMs = (int)LoadManagerPv.DurationBetweenSteps.TotalMilliseconds;
                _loadManagerSupervisorScheduler.Add(() =>
                                                    {
                                                        // The ?. covers runs with no load manager. Exit
                                                        // stops and disposes both schedulers before it
                                                        // disposes and clears _loadManager.
                                                        _loadManager?.RunEmergencyInterruptionSupervisor()
                                                                    .GetAwaiter()
                                                                    .GetResult();
                                                    }, LoadManagerPv.DurationBetweenSteps);

                _loadManagerScheduler.ActionTimeoutMs = (int)LoadManagerPv.DurationBetweenSteps.TotalMilliseconds;
                _loadManagerScheduler.Add(() =>
                                          {
                                              _loadManager?.TriggerNextCalculationStepAsync()
                                                          .GetAwaiter()
                                                          .GetResult();
                                          }, LoadManagerPv.DurationBetweenSteps);

                // The supervisor scheduler starts first, then the calculation scheduler.
                _loadManagerSupervisorScheduler.Start();
                _loadManagerScheduler.Start();
            }

            Logger.Info("Start cyclic eventing");
            // Reached in both branches, so the cyclic timers run even when communication is
            // disabled.
            _timers.Start();
            Logger.Info("Running.");
        }

        /// <summary>
        /// ZalveLorII-App exit point, should be called when the app exits.
        /// </summary>
        public void Exit()
        {
            // Exit must run at most once after Run. The charge point loop, the boost
            // unsubscription and the Dispose calls dereference _chargePointManager and
            // _inverterManager, which the end of this method sets to null.
            Logger.Info("Exit called.");
            // Timers are reset first, so no cyclic value is sent while the rest is torn down.
            _timers.ResetAllTimers();
            if (_receivingQueue != null)
            {
                // Waits up to five seconds for the receiver to stop. If it does not, a warning is
                // logged and the field is cleared anyway.
                if (!_receivingQueue.Stop(TimeSpan.FromSeconds(5)))
                {
                    Logger.Warn("Receiver queue did not terminate");
                }

                _receivingQueue = null;
            }

            // Schedulers are stopped and disposed before the load manager is disposed, so no
            // calculation step or supervisor run starts against a disposed manager.
            if (_loadManagerSupervisorScheduler != null)
            {
                _loadManagerSupervisorScheduler.Stop();
                _loadManagerSupervisorScheduler.Dispose();
                _loadManagerSupervisorScheduler = null;
            }

            if (_loadManagerScheduler != null)
            {
                _loadManagerScheduler.Stop();
                _loadManagerScheduler.Dispose();
                _loadManagerScheduler = null;
            }

            // Stops the connection of every configured charge point before the boost handlers are
            // detached and the consumers disposed.
            foreach ((uint _, ChargePointEntry? chargePointEntry) in _chargePointManager.ChargePointEntryCollection)
            {
                if (chargePointEntry == null)
                {
                    continue;
                }

                chargePointEntry.Value.ChargePoint.StopConnecting();
            }

            if (_loadManager != null)
            {
                _loadManager.Dispose();
                _loadManager = null;
            }

            // local object to handle potential Di _chargePointManager = null; statement exactly after this loop 
            // ReSharper disable once InconsistentNaming
            IChargePointManager localCpManager = _chargePointManager;

            // For each slot with a boost reset manager, removes the car connection and
            // charging-completed handlers from that slot's charge point. An empty slot fails the
            // property pattern and is skipped.
            _boostResetManagers.ForEach((slot, boostResetManager) =>
                                        {
                                            // ReSharper disable once UseNullPropagation
                                            if (localCpManager.ChargePointEntryCollection[slot.ToIndex] is { ChargePoint: { } cp })
                                            {
                                                cp.CarConnectionChanged -= boostResetManager.OnCarConnection;
                                                cp.ChargingCompletedStateChanged -= boostResetManager.OnChargingCompletedState;
                                            }
                                        });

            // Consumers are disposed only after the load manager has been disposed.
            _electricalConsumers.ForEach(c => c.Value.Dispose());

            foreach ((uint _, SolarInverterEntry? inverterEntry) in _inverterManager.SolarInverterEntryCollection)
            {
                if (inverterEntry == null)
                {
                    continue;
                }

                inverterEntry.Value.SolarInverter.StopConnecting();
            }

            if (_useBatteryInverter)
            {
                foreach ((uint _, BatteryInverterEntry? inverterEntry) in _inverterManager.BatteryInverterEntryCollection)
                {
                    // The property pattern matches only non-null entries with no hybrid slot, the
                    // same filter Run uses when connecting.
                    if (inverterEntry is { HybridSolarSlot: null })
                    {
                        inverterEntry.Value.BatteryInverter.StopConnecting();
                    }
                }
            }

            // ReSharper disable NonReadonlyMemberInGetHashCode
            _dlmCurrentConverter = null;
            // Only references are cleared here; both managers are disposed before their fields are
            // cleared. _timers, _ledManager, _errorHandlers and the slot dictionaries keep their
            // contents.
            _dlmPowerConverter = null;
            _chargePointValueProcessor = null;
            _chargePointManager.Dispose();
            _chargePointManager = null;
            _inverterManager.Dispose();
            _inverterManager = null;
            _appConnector = null;
            _knxValueSender = null;
            _knxValueSenderCoDependent = null;
            _valueInitializationHandler = null;
            // ReSharper restore NonReadonlyMemberInGetHashCode

            Logger.Info("Good-bye!");
        }

        /// <summary>
        /// Callback of the calling lib if a value with the given coId that does support autonomous read is needed.
        ///
        /// @note This function is for CoFlags set to read
        /// </summary>
        /// <param name="coId">Id of the communication object, according to ETS Device</param>
        /// <param name="reqCounter">actual request instance if an existing request leads to this call, otherwise == 0</param>
        public object GetValue(uint coId, uint reqCounter)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Callback of the calling lib if a value with the given coId is updated.
        ///
        /// @note This function is for CoFlags get set_value
        /// </summary>
        /// <param name="coId">Id of the communication object, according to ETS Device</param>
        /// <param name="value">Tells the value</param>
        /// <param name="reqCounter">actual request instance if an existing request leads to this call, otherwise == 0</param>
        public void OnValueReceived(uint coId, object value, uint reqCounter)
        {
            // Converts raw bus values into typed values and queues them with their request
            // counter; the actual work happens later in HandleRequest. The CO is tried against the
            // gateway enum, then the load-management enum, then the charging-mode range and
            // finally the charge point mapping, and the first match wins. While communication is
            // disabled every value is dropped here.
            if (_disabledCommunication)
            {
                return;
            }

            try
            {
                switch ((DataTypes.Enums.CoGateway)coId)
                {
                    case DataTypes.Enums.CoGateway.CoControlDistributionSystemOperatorInterruption:
                        Logger.Debug($"OnValueReceived for gateway co {coId} with value {value}. Queuing...");
                        _receivingQueue.Add(reqCounter, coId, value);
                        return;

                    case DataTypes.Enums.CoGateway.CoStatusDistributionSystemOperatorInterruption:
                    case DataTypes.Enums.CoGateway.CoStatusGatewayErrorActive:
                    case DataTypes.Enums.CoGateway.CoStatusGatewayLastErrorMessage:
                        // These gateway status COs are written by this class itself, so values
                        // received on them are logged and dropped without queuing.
                        Logger.Debug($"OnValueReceived ignore gateway co {coId} with value {value}.");
                        return;
                }

                switch ((DataTypes.Enums.CoDynamicLoadManagement)coId)
                {
                    case DataTypes.Enums.CoDynamicLoadManagement.CoControlCurrentL1:
                    case DataTypes.Enums.CoDynamicLoadManagement.CoControlCurrentL2:
                    case DataTypes.Enums.CoDynamicLoadManagement.CoControlCurrentL3:
                        Logger.Debug($"OnValueReceived for DLM co {coId} with value {value}. Queuing...");
                        _receivingQueue.Add(reqCounter, coId,
                                            _dlmCurrentConverter.FromKnxValue(Math.Abs(Convert.ToDouble(value))));
                        return;

                    case DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerL1:
                    case DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerL2:
                    case DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerL3:
                    case DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerFeedInL1:
                    case DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerFeedInL2:
                    case DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerFeedInL3:
                        Logger.Debug($"OnValueReceived for DLM co {coId} with value {value}. Queuing...");
                        // Power and feed-in values keep their sign here. The per-phase power input
                        // modifiers, configured with the inverted and feed-in flags, receive them
                        // later in TryHandleAsDlmRequest.
                        _receivingQueue.Add(reqCounter, coId,
                                            _dlmPowerConverter.FromKnxValue(value));
                        return;

                    case DataTypes.Enums.CoDynamicLoadManagement.CoControlActivePeakConsumptionDevice:
                        // Only true is queued, so this device going back to false never reaches
                        // HandleRequest. A value that is not a bool throws InvalidCastException,
                        // which is logged and rethrown.
                        if ((bool)value)
                        {
                            Logger.Debug($"OnValueReceived for DLM co {coId} with value {value}. Queuing...");
                            _receivingQueue.Add(reqCounter, coId, value);
                        }

                        return;
                    case DataTypes.Enums.CoDynamicLoadManagement.CoControlSmartMeterMonitoring:
                        Logger.Debug($"OnValueReceived for DLM co {coId} with value {value}. Queuing...");
                        _receivingQueue.Add(reqCounter, coId, value);
                        return;
                }

                // Charging Modes
                if (coId >= (uint)DataTypes.Enums.CoDynamicLoadManagement.ChargingModeMin && coId <= (uint)DataTypes.Enums.CoDynamicLoadManagement.ChargingModeMax)
                {
                    _receivingQueue.Add(reqCounter, coId, ChargingModeExtensions.FromKnxValue((byte)value));
                    return;
                }

                // determine the charge point and relative co for received coId
                Tuple<IGridInterruptableChargePoint, uint, DataTypes.Enums.CoChargePoint> chargePointInfo = _chargePointManager.GetChargePointForCo(coId);

                if (chargePointInfo?.Item1 != null)
                {
                    Logger.Debug($"OnValueReceived for co {coId} ({chargePointInfo.Item3:G}) with value {value}. Queuing...");

                    // The energy total is converted to an EnergyValue here because
                    // HandleAsChargePointRequest reads it back with as EnergyValue and would
                    // otherwise pass null to the charge point.
                    if (chargePointInfo.Item3 == DataTypes.Enums.CoChargePoint.CoStatusChargeEnergyTotal)
                    {
                        _receivingQueue.Add(reqCounter, coId, _knxToEnergyConverter.FromKnxValue(value));
                    }
                    else
                    {
                        _receivingQueue.Add(reqCounter, coId, value);
                    }
                }
                else
                {
                    Logger.Error($"No charge point found for {coId}.");
                }
            }
            catch (NullReferenceException e)
            {
                // A NullReferenceException, for example from a DLM converter that was never built,
                // is logged and swallowed. Any other exception is logged and rethrown to the
                // connector.
                Logger.Error($"Set value failed for co {coId} with value {value}: {e.Message}");
            }
            catch (Exception e)
            {
                Logger.Error($"Set value failed for co {coId} with value {value}", e);
                throw;
            }
        }

        /// <summary>
        /// Attaches the connector-based handlers, so gateway errors reach the bus before the value
        /// sender is configured. Gateway LED codes are chained through the LED manager to the
        /// connector's run LED. The two LED subscriptions are never removed.
        /// </summary>
        private void SetupEarlyErrorEventing()
        {
            _errorHandlers.Gateway.ErrorCurrentlyActiveChanged += EarlyActiveErrorEventing;
            _errorHandlers.Gateway.LastErrorChanged += EarlyLastErrorEventing;

            _errorHandlers.Gateway.LedCodeChanged += (_, args) =>
                                                     {
                                                         _ledManager.LedCodeChangedGateway(args.Code);
                                                     };
            _ledManager.LedCodeChanged += (_, args) =>
                                          {
                                              _appConnector.SetRunLedCode(args.Code);
                                          };
        }

        /// <summary>
        /// Replaces the early handlers with sender-based ones for the gateway, each configured
        /// charge point and solar inverter, and the optional battery inverter, then enables the
        /// fault timer. Each new handler is attached before the early one is removed, so an error
        /// raised in between is still written.
        /// </summary>
        private void SetupErrorEventing(in ETSConfiguration.EtsConfiguration etsConfiguration)
        {
            ETSConfiguration.EtsCommon commonConfig = etsConfiguration.EtsCommon;
            // Cyclic error sending maps to SendOnValueChanged.Always and any other sending type
            // maps to Enabled. SetupStatusEventing repeats the same mapping for each sending
            // behavior.
            Values.SendOnValueChanged errorSendOnChange = commonConfig.SendingBehaviors.Type[ETSConfiguration.SendingBehaviorType.Error].SendingType == ETSConfiguration.EtsConfiguration.CoSendingType.Cyclic
                                                              ? Values.SendOnValueChanged.Always
                                                              : Values.SendOnValueChanged.Enabled;

            #region Error gateway

            _knxValueSender?.SetupValue((uint)DataTypes.Enums.CoGateway.CoStatusGatewayErrorActive,
                                        new Values.BoolValue(null, new Values.ValueSettings(errorSendOnChange, _timers.FaultTimer)));
            _errorHandlers.Gateway.ErrorCurrentlyActiveChanged += (_, args) => { _knxValueSender?.SetValue((uint)DataTypes.Enums.CoGateway.CoStatusGatewayErrorActive, args.IsActive); };
            _errorHandlers.Gateway.ErrorCurrentlyActiveChanged -= EarlyActiveErrorEventing;

            _knxValueSender?.SetupValue((uint)DataTypes.Enums.CoGateway.CoStatusGatewayLastErrorMessage,
                                        new Values.StringValue(null, new Values.ValueSettings(errorSendOnChange, _timers.FaultTimer)));
            _errorHandlers.Gateway.LastErrorChanged += (_, args) => { _knxValueSender?.SetValue((uint)DataTypes.Enums.CoGateway.CoStatusGatewayLastErrorMessage, args.Value.ToString()); };
            _errorHandlers.Gateway.LastErrorChanged -= EarlyLastErrorEventing;

            #endregion

            #region Charge Points

            // This loop uses the configured charge point count, while Run starts a handler for
            // every slot. Slots beyond the configured count therefore get no KNX error forwarding.
            for (uint cpSlot = 0; cpSlot < commonConfig.CountOfChargePoints; cpSlot++)
            {
                #region error current actice of charge point

                // Each CO number is copied into a local declared inside the loop body. A for-loop
                // variable is shared by all iterations, so a lambda capturing cpSlot directly
                // would see its value after the loop ended.
                uint coActiveChargePoint = CoConversions.RelCoToAbsCo(DataTypes.Enums.CoChargePoint.CoStatusErrorActive, cpSlot);
                _knxValueSender?.SetupValue(coActiveChargePoint,
                                            new Values.BoolValue(null, new Values.ValueSettings(errorSendOnChange, _timers.FaultTimer)));
                _errorHandlers.ChargePoints[(int)cpSlot].ErrorCurrentlyActiveChanged += (_, args) => { _knxValueSender?.SetValue(coActiveChargePoint, args.IsActive); };
                _errorHandlers.ChargePoints[(int)cpSlot].ErrorCurrentlyActiveChanged -= EarlyActiveErrorEventing;

                #endregion

                #region last error message of charge point

                uint coLastErrorMessageChargePoint = CoConversions.RelCoToAbsCo(DataTypes.Enums.CoChargePoint.CoStatusLastErrorMessage, cpSlot);
                _knxValueSender?.SetupValue(coLastErrorMessageChargePoint,
                                            new Values.StringValue(null, new Values.ValueSettings(errorSendOnChange, _timers.FaultTimer)));

                _errorHandlers.ChargePoints[(int)cpSlot].LastErrorChanged += (_, args) => { _knxValueSender?.SetValue(coLastErrorMessageChargePoint, args.Value.ToString()); };
                _errorHandlers.ChargePoints[(int)cpSlot].LastErrorChanged -= EarlyLastErrorEventing;

                #endregion

                #region led changed of charge point

                // LED slots are one-based, so index 0 is reported as slot 1. The local is a fresh
                // copy per iteration for the same capture reason as the CO numbers.
                uint chargePointSlot = cpSlot + 1;
                _errorHandlers.ChargePoints[(int)cpSlot].LedCodeChanged += (_, args) => { _ledManager.LedCodeChangedChargePoint(chargePointSlot, args.Code); };

                #endregion
            }

            #endregion

            #region Solar Inverters 

            for (uint iSlot = 0; iSlot < commonConfig.CountOfSolarInverter; iSlot++)
            {
                #region error current actice of solar inverter

                // Same pattern as the charge point loop: per-iteration CO locals, a handler
                // attached before the early one is removed, and values sent through FaultTimer
                // settings.
                uint coActiveInverter = CoConversions.RelCoToAbsCo(DataTypes.Enums.CoSolarInverter.CoStatusErrorActive, iSlot);
                _knxValueSender?.SetupValue(coActiveInverter,
                                            new Values.BoolValue(null, new Values.ValueSettings(errorSendOnChange, _timers.FaultTimer)));
                _errorHandlers.SolarInverters[(int)iSlot].ErrorCurrentlyActiveChanged += (_, args) => { _knxValueSender?.SetValue(coActiveInverter, args.IsActive); };
                _errorHandlers.SolarInverters[(int)iSlot].ErrorCurrentlyActiveChanged -= EarlyActiveErrorEventing;

                #endregion

                #region last error message of solar inverter

                uint coLastErrorMessageInverter = CoConversions.RelCoToAbsCo(DataTypes.Enums.CoSolarInverter.CoStatusLastErrorMessage, iSlot);
                _knxValueSender?.SetupValue(coLastErrorMessageInverter,
                                            new Values.StringValue(null, new Values.ValueSettings(errorSendOnChange, _timers.FaultTimer)));
                _errorHandlers.SolarInverters[(int)iSlot].LastErrorChanged += (_, args) => { _knxValueSender?.SetValue(coLastErrorMessageInverter, args.Value.ToString()); };
                _errorHandlers.SolarInverters[(int)iSlot].LastErrorChanged -= EarlyLastErrorEventing;

                #endregion

                #region led changed of solar inverter

                // Inverter LED slots are also one-based, taken from a per-iteration copy of the
                // loop index.
                uint chargePointSlot = iSlot + 1;
                _errorHandlers.SolarInverters[(int)iSlot].LedCodeChanged += (_, args) => { _ledManager.LedCodeChangedSolarInverter(chargePointSlot, args.Code); };

                #endregion
            }

            #endregion

            #region Battery Inverter 

            if (_useBatteryInverter)
            {
                #region error current actice of battery inverter

                // The battery inverter's error COs are built for relative index 0, and its LED
                // code is reported as slot 1.
                uint coActiveInverter = CoConversions.RelCoToAbsCo(DataTypes.Enums.CoBatteryInverter.CoStatusErrorActive, 0);
                _knxValueSender?.SetupValue(coActiveInverter,
                                            new Values.BoolValue(null, new Values.ValueSettings(errorSendOnChange, _timers.FaultTimer)));
                _errorHandlers.BatteryInverter.ErrorCurrentlyActiveChanged += (_, args) => { _knxValueSender?.SetValue(coActiveInverter, args.IsActive); };
                _errorHandlers.BatteryInverter.ErrorCurrentlyActiveChanged -= EarlyActiveErrorEventing;

                #endregion

                #region last error message of battery inverter

                uint coLastErrorMessageInverter = CoConversions.RelCoToAbsCo(DataTypes.Enums.CoBatteryInverter.CoStatusLastErrorMessage, 0);
                _knxValueSender?.SetupValue(coLastErrorMessageInverter,
                                            new Values.StringValue(null, new Values.ValueSettings(errorSendOnChange, _timers.FaultTimer)));
                _errorHandlers.BatteryInverter.LastErrorChanged += (_, args) => { _knxValueSender?.SetValue(coLastErrorMessageInverter, args.Value.ToString()); };
                _errorHandlers.BatteryInverter.LastErrorChanged -= EarlyLastErrorEventing;

                #endregion

                #region led changed of battery inverter

                uint chargePointSlot = 1;
                _errorHandlers.BatteryInverter.LedCodeChanged += (_, args) => { _ledManager.LedCodeChangedBatteryInverter(chargePointSlot, args.Code); };

                #endregion
            }

            #endregion

            // All error values share FaultTimer, which is switched to auto-reset whether or not
            // error sending is cyclic.
            EnableCyclicTimer(_timers.FaultTimer);
        }

        /// <summary>
        /// In dynamic mode, validates the required DLM COs first, so missing associations throw
        /// DynamicLoadManagementMissingCOsException before any converter or meter handler is set
        /// up. Static mode skips all three steps. The load manager is created next and its error
        /// events forwarded, which dereferences _loadManager, so the factory or the constructor
        /// must supply one.
        /// </summary>
        private void SetupLoadManagement(ref ILoadManagerFactory loadManagerFactory,
                                         in ETSConfiguration.EtsConfiguration etsConfiguration, List<IElectricalConsumer> consumers)
        {
            #region Setup LM

            ETSConfiguration.EtsLoadManagement lmConfig = etsConfiguration.EtsLoadManagement;

            if (lmConfig.LoadManagementMode == ETSConfiguration.EtsConfiguration.LoadManagementType.Dynamic)
            {
                CheckRequiredDlmCOsActive(etsConfiguration);

                Logger.Info("Required COs connected");

                SetupDlmInputConverter(etsConfiguration);
                SetupDlmMeasuringPointStatusEventing(etsConfiguration);
            }
            else
            {
                Logger.Info("Skipping CO association check");
                Logger.Info("Skipping Smart Meter Input converter setup");
            }

            // The charging mode state CO gets a sender entry only when it is associated, and it
            // uses SendOnValueChanged.Always.
            if (_appConnector.IsCoActive((uint)DataTypes.Enums.CoDynamicLoadManagement.ChargingModeState))
            {
                _knxValueSender?.SetupValue((uint)DataTypes.Enums.CoDynamicLoadManagement.ChargingModeState,
                                            new Values.ByteValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Always)));
            }

            CreateLoadManagerInstance(ref loadManagerFactory, lmConfig, consumers);

            SetupLoadManagementEventForwarding();

            #endregion
        }

        private void CheckRequiredDlmCOsActive(in ETSConfiguration.EtsConfiguration etsConfiguration)
        {
            ETSConfiguration.EtsLoadManagement lmConfig = etsConfiguration.EtsLoadManagement;

            if (etsConfiguration.EtsCommon.MeasuringPointType == ETSConfiguration.EtsConfiguration.MeasuringPointType.SolarInverter)
            {
                // if there is an inverter used as smart meter, there are no checks required.
                // The monitor object is unused and the exceptions are
                // generated in SetupDlmMeasuringPointStatusEventing
                return;
            }

            // Power COs are required once the PDB version supports PV. Feed-in COs are required
            // whenever the configuration delivers power with an extra feed-in value.
            bool requiredPower = IsPvSupportedInCurrentPdb;
            bool requiredPowerFeedIn = lmConfig.PowerWithExtraFeedIn;

            // Adds a phase's current CO and, depending on the two flags, its power and feed-in
            // COs. A phase outside L1–L3 adds nothing.
            void SetRequiredCoInCoList(Phase phase, ref List<uint> coList)
            {
                switch (phase)
                {
                    case Phase.L1:
                        coList.Add((uint)DataTypes.Enums.CoDynamicLoadManagement.CoControlCurrentL1);

                        if (requiredPower)
                        {
                            coList.Add((uint)DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerL1);
                        }

                        if (requiredPowerFeedIn)
                        {
                            coList.Add((uint)DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerFeedInL1);
                        }

                        break;

                    case Phase.L2:
                        coList.Add((uint)DataTypes.Enums.CoDynamicLoadManagement.CoControlCurrentL2);

                        if (requiredPower)
                        {
                            coList.Add((uint)DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerL2);
                        }

                        if (requiredPowerFeedIn)
                        {
                            coList.Add((uint)DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerFeedInL2);
                        }

                        break;

                    case Phase.L3:
                        coList.Add((uint)DataTypes.Enums.CoDynamicLoadManagement.CoControlCurrentL3);

                        if (requiredPower)
                        {
                            coList.Add((uint)DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerL3);
                        }

                        if (requiredPowerFeedIn)
                        {
                            coList.Add((uint)DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerFeedInL3);
                        }

                        break;
                }
            }

            List<uint> requiredCoList = new List<uint>();

            // Three-phase connections add L3 and L2 before L1; any other connection phase requires
            // only L1. Example: three-phase with PV support, no extra feed-in and a meter monitor
            // object gives seven COs: current and power for L3, L2 and L1, plus smart meter
            // monitoring.
            if (lmConfig.ConnectionPhase == ETSConfiguration.EtsConfiguration.DlmConnectionPhase.Dlm3Phase)
            {
                SetRequiredCoInCoList(Phase.L3, ref requiredCoList);
                SetRequiredCoInCoList(Phase.L2, ref requiredCoList);
            }

            SetRequiredCoInCoList(Phase.L1, ref requiredCoList);

            if (lmConfig.MeterMonitorObject)
            {
                requiredCoList.Add((uint)DataTypes.Enums.CoDynamicLoadManagement.CoControlSmartMeterMonitoring);
            }

            // Every missing CO is logged before the exception is thrown, so a single startup
            // reports all missing associations at once.
            bool missingCOs = false;
            foreach (uint co in requiredCoList.Where(co => !_appConnector.IsCoActive(co)))
            {
                Logger.Fatal($"CO {co} must be associated with a group address");
                missingCOs = true;
            }

            if (missingCOs)
            {
                throw new DynamicLoadManagementMissingCOsException("Missing DLM CO associations");
            }
        }

        /// <summary>
        /// Setup dlm input converter.
        /// </summary>
        /// <param name="etsConfiguration">ETS mapping file.</param>
        public void SetupDlmInputConverter(in ETSConfiguration.EtsConfiguration etsConfiguration)
        {
            // When the PDB supports PV, the current converter always treats the meter as a current
            // meter and ignores the configured meter type. The power converter depends only on the
            // power DPT code. Each phase gets its own modifier instance with identical settings.
            ETSConfiguration.EtsLoadManagement lmConfig = etsConfiguration.EtsLoadManagement;
            _dlmCurrentConverter = CurrentPowerConverterFactory.BuildToCurrent(
                IsPvSupportedInCurrentPdb ? ETSConfiguration.EtsConfiguration.ExternalKnxSmartMeterType.Current : lmConfig.MeterType,
                lmConfig.MeterTypeCurrentDptCode);
            _dlmPowerConverter = CurrentPowerConverterFactory.BuildToPower(lmConfig.MeterTypePowerDptCode);
            _powerInputModifierL1 = new PowerValueInputModifier(lmConfig.PowerInverted, lmConfig.PowerWithExtraFeedIn);
            _powerInputModifierL2 = new PowerValueInputModifier(lmConfig.PowerInverted, lmConfig.PowerWithExtraFeedIn);
            _powerInputModifierL3 = new PowerValueInputModifier(lmConfig.PowerInverted, lmConfig.PowerWithExtraFeedIn);
        }

        private void CreateLoadManagerInstance(
            ref ILoadManagerFactory loadManagerFactory,
            in ETSConfiguration.EtsLoadManagement loadManagementConfig,
            List<IElectricalConsumer> consumers)
        {
            // Any mode other than Dynamic becomes Static, and any connection phase other than
            // Dlm1Phase becomes three-phase.
            LoadManagementMode operaMode = loadManagementConfig.LoadManagementMode == ETSConfiguration.EtsConfiguration.LoadManagementType.Dynamic
                                               ? LoadManagementMode.Dynamic
                                               : LoadManagementPv.Enums.LoadManagementMode.Static;

            NumberOfPhases numberOfPhases = loadManagementConfig.ConnectionPhase == ETSConfiguration.EtsConfiguration.DlmConnectionPhase.Dlm1Phase
                                                ? NumberOfPhases.P1
                                                : NumberOfPhases.P3;

            // threshold current is reserve from given total current
            CurrentValue loadReserve = new Ampere(Convert.ToDouble(loadManagementConfig.Nh1Fuse) * loadManagementConfig.LoadReserve / 100.0);

            // The load reserve above is a percentage of the fuse: a 63 A fuse with LoadReserve 10
            // gives 63 × 10 / 100 = 6.3 A. The load imbalance limit stays null, and is logged as
            // Inactive, unless imbalance management is active.
            CurrentValue maxLoadImbalance = null;

            if (loadManagementConfig.LoadImbalanceManagementActive)
            {
                maxLoadImbalance = new Ampere(loadManagementConfig.LoadImbalanceManagementLimit);
            }

            // Peak management is always off in this configuration. The smart meter timeout is the
            // heartbeat interval read as seconds, so an interval of 60 becomes one minute.
            LmConfig config = new LmConfig
                              {
                                  ProtectionPathFuse = new Ampere(Convert.ToDouble(loadManagementConfig.Nh1Fuse)),
                                  LoadReserve = loadReserve,
                                  AllowedChargingModes = loadManagementConfig.AllowedChargingModes,
                                  Mode = operaMode,
                                  NumberOfPhases = numberOfPhases,
                                  SmartMeterConfiguration = new SmartMeterConfig
                                                            {
                                                                Timeout = TimeSpan.FromSeconds(loadManagementConfig.MeterHeartbeatInterval)
                                                            },
                                  MaxLoadImbalance = maxLoadImbalance,
                                  LoadPeakManagementIsActive = false,
                                  EcoLayerInterruptionDelay = loadManagementConfig.MaxTimeGridConsumptionDuringEco,
                                  BatteryMode = loadManagementConfig.ConfiguredBatteryMode,
                              };

            Logger.Info("Loading LM with " +
                        $"Fuse={config.ProtectionPathFuse}, " + $"LoadReserve={config.LoadReserve}, MaxCurrent={config.GetMaxCurrent()}, " +
                        $"AllowedModes=({string.Join(", ", config.AllowedChargingModes)}), " +
                        $"SM-Timeout={config.SmartMeterConfiguration.Timeout}, " +
                        $"NrOfPhases={config.NumberOfPhases}, " +
                        $"LoadManagementMode={config.Mode}, " +
                        $"MaxLoadImbalance={(config.MaxLoadImbalance != null ? config.MaxLoadImbalance : (object)"Inactive")}, " +
                        $"PeakManagement={config.LoadPeakManagementIsActive}, " +
                        $"EcoDelay={config.EcoLayerInterruptionDelay}, " +
                        $"BatteryMode={config.BatteryMode}");

            // With ??=, an injected load manager is kept and the factory is not called; the
            // consumers list only reaches a newly created instance.
            _loadManager ??= loadManagerFactory.Create(config, consumers);

            // A single-phase setup subscribes only the L1 meter values, so L2 and L3 current and
            // power are pinned to zero once, here.
            if (numberOfPhases == NumberOfPhases.P1)
            {
                _loadManager?.SetSmartMeterCurrentL2(CurrentValue.CurrentZero);
                _loadManager?.SetSmartMeterCurrentL3(CurrentValue.CurrentZero);
                _loadManager?.SetSmartMeterPowerL2(PowerValue.PowerZero);
                _loadManager?.SetSmartMeterPowerL3(PowerValue.PowerZero);
            }
        }

        private void SetupLoadManagementEventForwarding()
        {
            // This is an assignment, not +=, so it replaces any handler set before. Each error
            // type maps Active to the matching Set call and Inactive to the matching Unset call.
            // Other states and other error types are ignored.
            _loadManager.OnErrorStateChanged = (arg) =>
                                               {
                                                   switch (arg.SpecifiedErrorType)
                                                   {
                                                       case ErrorType.SmartMeterTimeout:
                                                           if (arg.SpecifiedErrorState == ErrorState.Active)
                                                           {
                                                               _errorHandlers.Gateway.SetDlmSmartMeterTimeout();
                                                           }
                                                           else if (arg.SpecifiedErrorState == ErrorState.Inactive)
                                                           {
                                                               _errorHandlers.Gateway.UnsetDlmSmartMeterTimeout();
                                                           }

                                                           break;
                                                       case ErrorType.SmartMeterValuesMissing:
                                                           if (arg.SpecifiedErrorState == ErrorState.Active)
                                                           {
                                                               _errorHandlers.Gateway.SetSmartMeterValuesMissing();
                                                           }
                                                           else if (arg.SpecifiedErrorState == ErrorState.Inactive)
                                                           {
                                                               _errorHandlers.Gateway.UnsetSmartMeterValuesMissing();
                                                           }

                                                           break;
                                                       case ErrorType.OverCurrent:
                                                           if (arg.SpecifiedErrorState == ErrorState.Active)
                                                           {
                                                               _errorHandlers.Gateway.SetOvercurrent();
                                                           }
                                                           else if (arg.SpecifiedErrorState == ErrorState.Inactive)
                                                           {
                                                               _errorHandlers.Gateway.UnsetOvercurrent();
                                                           }

                                                           break;
                                                       case ErrorType.LoadImbalanceExceeded:
                                                           if (arg.SpecifiedErrorState == ErrorState.Active)
                                                           {
                                                               _errorHandlers.Gateway.SetLoadImbalanceExceeded();
                                                           }
                                                           else if (arg.SpecifiedErrorState == ErrorState.Inactive)
                                                           {
                                                               _errorHandlers.Gateway.UnsetLoadImbalanceExceeded();
                                                           }

                                                           break;
                                                   }
                                               };
        }

        /// <summary>
        /// Builds three send behaviors (error, current/power/energy and temperature) with the same
        /// mapping: cyclic gives Always, anything else Enabled. It then sets up the gateway COs,
        /// every charge point slot, every solar inverter slot and, when enabled, every battery
        /// slot. Empty slots return early inside the slot methods or are skipped here.
        /// </summary>
        private void SetupStatusEventing(in ETSConfiguration.EtsConfiguration configuration)
        {
            ETSConfiguration.EtsCommon commonConfiguration = configuration.EtsCommon;

            Values.SendOnValueChanged errorSendOnChange = commonConfiguration.SendingBehaviors.Type[ETSConfiguration.SendingBehaviorType.Error].SendingType == ETSConfiguration.EtsConfiguration.CoSendingType.Cyclic
                                                              ? Values.SendOnValueChanged.Always
                                                              : Values.SendOnValueChanged.Enabled;

            Values.SendOnValueChanged sendOnChangeCurrentEnergyPower = commonConfiguration.SendingBehaviors.Type[ETSConfiguration.SendingBehaviorType.CurrentPowerEnergy].SendingType == ETSConfiguration.EtsConfiguration.CoSendingType.Cyclic
                                                                           ? Values.SendOnValueChanged.Always
                                                                           : Values.SendOnValueChanged.Enabled;

            Values.SendOnValueChanged sendOnChangeTemperature = commonConfiguration.SendingBehaviors.Type[ETSConfiguration.SendingBehaviorType.Temperature].SendingType == ETSConfiguration.EtsConfiguration.CoSendingType.Cyclic
                                                                    ? Values.SendOnValueChanged.Always
                                                                    : Values.SendOnValueChanged.Enabled;

            Logger.Info("Setup status events");

            #region GatewayStatusEventing

            SetupGatewayStatusEventing(commonConfiguration);

            Logger.Info("   General events done");

            #endregion

            #region Charge Point Status

            // The loop variable is one-based for the log message, and the setup call receives
            // cpSlot - 1, the zero-based index. The solar loop uses a zero-based variable and adds
            // 1 when logging.
            for (uint cpSlot = 1; cpSlot <= IDeviceConfigService.CountOfChargePoints; cpSlot++)
            {
                SetupChargePointSlotStatusEventing(commonConfiguration, cpSlot - 1, sendOnChangeCurrentEnergyPower, sendOnChangeTemperature, errorSendOnChange);

                Logger.Info($"   Charge point slot {cpSlot} events done");
            }

            #endregion

            #region Solar-Inverter-Status

            for (uint iSlot = 0; iSlot < IDeviceConfigService.CountOfSolarInverter; iSlot++)
            {
                SetupSolarInverterSlotStatusEventing(commonConfiguration, iSlot, sendOnChangeCurrentEnergyPower);

                Logger.Info($"   Solar inverter slot {iSlot + 1} events done");
            }

            #endregion

            #region Battery-Inverter-Status

            if (_useBatteryInverter)
            {
                for (uint iSlot = 0; iSlot < IDeviceConfigService.CountOfBatteryInverter; iSlot++)
                {
                    BatteryInverterEntry? inverter = _inverterManager.BatteryInverterEntryCollection[iSlot];

                    if (inverter == null)
                    {
                        continue;
                    }

                    SetupBatteryInverterSlotStatusEventing(commonConfiguration, inverter.Value, sendOnChangeCurrentEnergyPower);
                    // When a hybrid slot is given, the matching solar entry is looked up by that
                    // slot's index so its PV power can also feed the load manager.
                    RegisterBatteryInverterEventsForCommonPurpose(configuration,
                                                                  inverter.Value,
                                                                  inverter.Value.HybridSolarSlot == null
                                                                      ? null
                                                                      : _inverterManager.SolarInverterEntryCollection[inverter.Value.HybridSolarSlot.Value.ToIndex]);

                    Logger.Info($"   Battery inverter slot {iSlot + 1} events done");
                }
            }

            #endregion
        }

        private void RegisterBatteryInverterEventsForCommonPurpose(ETSConfiguration.EtsConfiguration commonConfig,
                                                                   BatteryInverterEntry inverter, SolarInverterEntry? solarInverterEntry)
        {
            // Feeds the load manager only when load management is enabled and dynamic: state of
            // charge, battery AC power as discharge power and, for a hybrid, the solar AC power as
            // PV power.
            if (commonConfig.EtsLoadManagement.IsEnabled && commonConfig.EtsLoadManagement.LoadManagementMode == ETSConfiguration.EtsConfiguration.LoadManagementType.Dynamic)
            {
                inverter.BatteryInverter.StateOfChargeChanged += (sender, args) => _loadManager.SetBatterySoc(args.Value);
                inverter.BatteryInverter.BatteryAcPowerChanged += (sender, args) => _loadManager.SetBatteryDischargePower(args.Value);
                if (solarInverterEntry.HasValue)
                {
                    solarInverterEntry.Value.SolarInverter.SolarAcPowerChanged += (sender, args) => _loadManager.SetHybridInverterPvPower(args.Value);
                }
            }
        }

        private void SetupGatewayStatusEventing(in ETSConfiguration.EtsCommon commonConfig)
        {
            // Every CoGateway member needs a case here. An unlisted member throws
            // ArgumentOutOfRangeException, so adding a gateway CO means adding a case before
            // startup can pass.
            foreach (DataTypes.Enums.CoGateway gatewayCo in Enum.GetValues(typeof(DataTypes.Enums.CoGateway)))
            {
                switch (gatewayCo)
                {
                    case DataTypes.Enums.CoGateway.CoStatusDistributionSystemOperatorInterruption:
                        // The interruption status CO is set up only when associated. It starts at
                        // false, is sent on change and is logged only when changed;
                        // TryHandleAsGatewayRequest echoes received control values to it.
                        if (_appConnector.IsCoActive((uint)gatewayCo))
                        {
                            _knxValueSender?.SetupValue((uint)gatewayCo,
                                                        new Values.BoolValue(false, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{gatewayCo:G}"));
                        }

                        break;

                    case DataTypes.Enums.CoGateway.CoStatusInverterCurrentL1:
                    case DataTypes.Enums.CoGateway.CoStatusInverterCurrentL2:
                    case DataTypes.Enums.CoGateway.CoStatusInverterCurrentL3:
                    case DataTypes.Enums.CoGateway.CoStatusInverterPowerL1:
                    case DataTypes.Enums.CoGateway.CoStatusInverterPowerL2:
                    case DataTypes.Enums.CoGateway.CoStatusInverterPowerL3:
                        SetupKnxMeasuringPointStatusEventing(gatewayCo, commonConfig);
                        break;

                    // These need no sender entry here: the control CO is handled through the
                    // queue, and the error COs are set up in SetupErrorEventing.
                    case DataTypes.Enums.CoGateway.CoControlDistributionSystemOperatorInterruption:
                    case DataTypes.Enums.CoGateway.CoStatusGatewayErrorActive:
                    case DataTypes.Enums.CoGateway.CoStatusGatewayLastErrorMessage:
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Sends a solar inverter's own meter readings to the gateway status COs, but only when the
        /// measuring point is a solar inverter and the CO is associated. The configured slot must
        /// lie between 1 and the solar inverter count and hold an inverter that implements
        /// ISmartMeter; otherwise this throws, and it is called once for each of the six meter COs.
        /// </summary>
        private void SetupKnxMeasuringPointStatusEventing(DataTypes.Enums.CoGateway co, in ETSConfiguration.EtsCommon etsConfiguration)
        {
            if (etsConfiguration.MeasuringPointType != ETSConfiguration.EtsConfiguration.MeasuringPointType.SolarInverter)
            {
                return;
            }

            uint coId = (uint)co;

            if (!_appConnector.IsCoActive(coId))
            {
                return;
            }

            SlotNumber slot = SlotNumber.FromSlotId((uint)etsConfiguration.MeasuringPointDeviceSlot);

            // Slot 0 and slots above the count are rejected with ArgumentOutOfRangeException here,
            // while the DLM variant throws InvalidInverterMeterConfigException for the same case.
            if (slot.Slot == 0 || slot.Slot > IDeviceConfigService.CountOfSolarInverter)
            {
                Logger.Error($"   Solar inverter slot {slot} is out of range.");
                throw new ArgumentOutOfRangeException($"Solar inverter slot {slot} is out of range.");
            }

            SolarInverterEntry? config = _inverterManager.SolarInverterEntryCollection[slot.ToIndex];

            if (config == null || config.Value.SolarInverter is not ISmartMeter meter)
            {
                Logger.Error($"   Invalid Solar inverter is defined in slot {slot} for measuring device.");
                throw new InvalidInverterMeterConfigException($"Invalid Solar inverter is defined in slot {slot} for measuring device.");
            }

            switch (co)
            {
                case DataTypes.Enums.CoGateway.CoStatusInverterCurrentL1:
                    // Code 1 is the only current code sent as an unsigned 16-bit value, with the
                    // encoded threshold cast to ushort; codes 0 and 2 use a double. The threshold
                    // is configured in milliamperes and encoded with the same converter as the
                    // live values.
                    if (etsConfiguration.CurrentDptCode == 1)
                    {
                        _knxValueSender?.SetupValue(coId,
                                                    new Values.UShortValue(null,
                                                                           new Values.ValueSettings(Values.SendOnValueChanged.Enabled),
                                                                           (ushort)_currentToKnxConverter
                                                                              .ToKnxValue(new MilliAmpere(etsConfiguration
                                                                                                             .Thresholds
                                                                                                             .CurrentMilliAmpere))));
                    }
                    else
                    {
                        _knxValueSender?.SetupValue(coId,
                                                    new Values.DoubleValue(null,
                                                                           new Values.ValueSettings(Values.SendOnValueChanged.Enabled),
                                                                           (double)_currentToKnxConverter
                                                                                  .ToKnxValue(new MilliAmpere(etsConfiguration
                                                                                                                 .Thresholds
                                                                                                                 .CurrentMilliAmpere))));
                    }

                    // The lambda captures the local coId of this call, so each of the six calls
                    // wires its own CO to the matching meter event.
                    meter.MeterCurrentL1Changed += (_, args) => { _knxValueSender?.SetValue(coId, _currentToKnxConverter.ToKnxValue(args.Value)); };
                    break;

                case DataTypes.Enums.CoGateway.CoStatusInverterCurrentL2:
                    if (etsConfiguration.CurrentDptCode == 1)
                    {
                        _knxValueSender?.SetupValue(coId,
                                                    new Values.UShortValue(null,
                                                                           new Values.ValueSettings(Values.SendOnValueChanged.Enabled),
                                                                           (ushort)_currentToKnxConverter
                                                                              .ToKnxValue(new MilliAmpere(etsConfiguration
                                                                                                             .Thresholds
                                                                                                             .CurrentMilliAmpere))));
                    }
                    else
                    {
                        _knxValueSender?.SetupValue(coId,
                                                    new Values.DoubleValue(null,
                                                                           new Values.ValueSettings(Values.SendOnValueChanged.Enabled),
                                                                           (double)_currentToKnxConverter
                                                                                  .ToKnxValue(new MilliAmpere(etsConfiguration
                                                                                                                 .Thresholds
                                                                                                                 .CurrentMilliAmpere))));
                    }

                    meter.MeterCurrentL2Changed += (_, args) => { _knxValueSender?.SetValue(coId, _currentToKnxConverter.ToKnxValue(args.Value)); };
                    break;

                case DataTypes.Enums.CoGateway.CoStatusInverterCurrentL3:
                    if (etsConfiguration.CurrentDptCode == 1)
                    {
                        _knxValueSender?.SetupValue(coId,
                                                    new Values.UShortValue(null,
                                                                           new Values.ValueSettings(Values.SendOnValueChanged.Enabled),
                                                                           (ushort)_currentToKnxConverter
                                                                              .ToKnxValue(new MilliAmpere(etsConfiguration
                                                                                                             .Thresholds
                                                                                                             .CurrentMilliAmpere))));
                    }
                    else
                    {
                        _knxValueSender?.SetupValue(coId,
                                                    new Values.DoubleValue(null,
                                                                           new Values.ValueSettings(Values.SendOnValueChanged.Enabled),
                                                                           (double)_currentToKnxConverter
                                                                                  .ToKnxValue(new MilliAmpere(etsConfiguration
                                                                                                                 .Thresholds
                                                                                                                 .CurrentMilliAmpere))));
                    }

                    meter.MeterCurrentL3Changed += (_, args) => { _knxValueSender?.SetValue(coId, _currentToKnxConverter.ToKnxValue(args.Value)); };
                    break;

                // The power COs always use a double value, with the Watt threshold from the common
                // configuration encoded by the power converter.
                case DataTypes.Enums.CoGateway.CoStatusInverterPowerL1:
                    _knxValueSender?.SetupValue(coId,
                                                new Values.DoubleValue(null,
                                                                       new Values.ValueSettings(Values.SendOnValueChanged.Enabled),
                                                                       _powerToKnxConverter.ToKnxValue(new Watt(etsConfiguration
                                                                                                               .Thresholds
                                                                                                               .PowerWatt))));
                    meter.MeterPowerL1Changed += (_, args) => { _knxValueSender?.SetValue(coId, _powerToKnxConverter.ToKnxValue(args.Value)); };
                    break;

                case DataTypes.Enums.CoGateway.CoStatusInverterPowerL2:
                    _knxValueSender?.SetupValue(coId,
                                                new Values.DoubleValue(null,
                                                                       new Values.ValueSettings(Values.SendOnValueChanged.Enabled),
                                                                       _powerToKnxConverter.ToKnxValue(new Watt(etsConfiguration
                                                                                                               .Thresholds
                                                                                                               .PowerWatt))));
                    meter.MeterPowerL2Changed += (_, args) => { _knxValueSender?.SetValue(coId, _powerToKnxConverter.ToKnxValue(args.Value)); };
                    break;

                case DataTypes.Enums.CoGateway.CoStatusInverterPowerL3:
                    _knxValueSender?.SetupValue(coId,
                                                new Values.DoubleValue(null,
                                                                       new Values.ValueSettings(Values.SendOnValueChanged.Enabled),
                                                                       _powerToKnxConverter.ToKnxValue(new Watt(etsConfiguration
                                                                                                               .Thresholds
                                                                                                               .PowerWatt))));
                    meter.MeterPowerL3Changed += (_, args) => { _knxValueSender?.SetValue(coId, _powerToKnxConverter.ToKnxValue(args.Value)); };
                    break;
            }
        }

        /// <summary>
        /// Wires a solar inverter acting as smart meter to the load manager. It applies the same
        /// slot and ISmartMeter checks as the KNX measuring point setup, and derives the phase
        /// count the same way CreateLoadManagerInstance does.
        /// </summary>
        private void SetupDlmMeasuringPointStatusEventing(in ETSConfiguration.EtsConfiguration etsConfiguration)
        {
            if (etsConfiguration.EtsCommon.MeasuringPointType != ETSConfiguration.EtsConfiguration.MeasuringPointType.SolarInverter)
            {
                return;
            }

            SlotNumber slot = SlotNumber.FromSlotId((uint)etsConfiguration.EtsCommon.MeasuringPointDeviceSlot);

            if (slot.Slot == 0 || slot.Slot > IDeviceConfigService.CountOfSolarInverter)
            {
                Logger.Error($"   Inverter smart meter slot {slot} is out of range.");
                throw new InvalidInverterMeterConfigException($"Inverter smart meter slot {slot} is out of range.");
            }

            SolarInverterEntry? inverter = _inverterManager.SolarInverterEntryCollection[slot.ToIndex];

            if (inverter == null || inverter.Value.SolarInverter is not ISmartMeter meter)
            {
                Logger.Error($"   Invalid inverter was defined as a smart meter at the slot {slot}.");
                throw new InvalidInverterMeterConfigException($"Invalid inverter was defined as a smart meter at the slot {slot}.");
            }

            NumberOfPhases numberOfPhases = etsConfiguration.EtsLoadManagement.ConnectionPhase ==
                                            ETSConfiguration.EtsConfiguration.DlmConnectionPhase.Dlm1Phase
                                                ? NumberOfPhases.P1
                                                : NumberOfPhases.P3;

            SetupDlmMeasuringPointStatusEventing(meter, numberOfPhases);
        }

        /// <summary>
        /// Runs before the load manager is created in SetupLoadManagement, so the handlers read
        /// _loadManager when they fire and are skipped through ?. while it is null. L1 is always
        /// forwarded. L2 and L3 are forwarded only for three phases; otherwise
        /// CreateLoadManagerInstance pins them to zero.
        /// </summary>
        private void SetupDlmMeasuringPointStatusEventing(ISmartMeter meter, NumberOfPhases numberOfPhases)
        {
            meter.MeterCurrentL1Changed += (_, args) =>
                                           {
                                               _loadManager?.SetSmartMeterCurrentL1(args.Value);
                                           };
            meter.MeterPowerL1Changed += (_, args) =>
                                         {
                                             _loadManager?.SetSmartMeterPowerL1(args.Value);
                                         };

            if (numberOfPhases == NumberOfPhases.P3)
            {
                meter.MeterCurrentL2Changed += (_, args) =>
                                               {
                                                   _loadManager?.SetSmartMeterCurrentL2(args.Value);
                                               };
                meter.MeterCurrentL3Changed += (_, args) =>
                                               {
                                                   _loadManager?.SetSmartMeterCurrentL3(args.Value);
                                               };

                meter.MeterPowerL2Changed += (_, args) =>
                                             {
                                                 _loadManager?.SetSmartMeterPowerL2(args.Value);
                                             };
                meter.MeterPowerL3Changed += (_, args) =>
                                             {
                                                 _loadManager?.SetSmartMeterPowerL3(args.Value);
                                             };
            }
        }

        /// <summary>
        /// For each active CO of the inverter in this slot, subscribes to the matching inverter
        /// event and registers the CO with the sender. An empty slot returns at once.
        /// </summary>
        private void SetupSolarInverterSlotStatusEventing(in ETSConfiguration.EtsCommon etsConfiguration, uint index, Values.SendOnValueChanged sendOnChangeCurrentEnergyPower)
        {
            SolarInverterEntry? inverter = _inverterManager.SolarInverterEntryCollection[index];

            if (inverter == null)
            {
                return;
            }

            foreach (uint absCo in inverter.Value.ActiveCommunicationObjectList)
            {
                // Maps the absolute CO back to its relative inverter CO. A value without a case
                // throws ArgumentOutOfRangeException, so each new inverter CO needs a case here.
                var coInverter = CoConversions.ToCoSolarInverterEnum(absCo, index);
                try
                {
                    switch (coInverter)
                    {
                        case DataTypes.Enums.CoSolarInverter.CoStatusFirmwareVersion:
                            // Identity values such as firmware version, serial number and state
                            // are sent on change only, with no timer or threshold, and logged only
                            // when changed.
                            inverter.Value.SolarInverter.FirmwareVersionChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value.Value); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.StringValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coInverter:G}"));
                            break;

                        case DataTypes.Enums.CoSolarInverter.CoStatusSerialNumber:
                            inverter.Value.SolarInverter.SerialNumberChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.StringValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coInverter:G}"));
                            break;

                        case DataTypes.Enums.CoSolarInverter.CoStatusState:
                            inverter.Value.SolarInverter.StatusChanged += (_, args) => { _knxValueSender?.SetValue(absCo, Convert.ToByte(args.Value)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.ByteValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coInverter:G}"));
                            break;

                        // Total power and energy share CurrentPowerTimer and the configured
                        // threshold, and each switches that timer to auto-reset.
                        case DataTypes.Enums.CoSolarInverter.CoStatusPowerTotal:
                            inverter.Value.SolarInverter.SolarAcPowerChanged += (_, args) => { _knxValueSender?.SetValue(absCo, _powerToKnxConverter.ToKnxValue(args.Value)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.DoubleValue(null,
                                                                               new Values.ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer),
                                                                               _powerToKnxConverter.ToKnxValue(new Watt(etsConfiguration
                                                                                                                       .Thresholds
                                                                                                                       .PowerWatt))));

                            EnableCyclicTimer(_timers.CurrentPowerTimer);
                            break;

                        case DataTypes.Enums.CoSolarInverter.CoStatusEnergyTotal:
                            inverter.Value.SolarInverter.SolarAcEnergyChanged += (_, args) => { _knxValueSender?.SetValue(absCo, _energyToKnxConverter.ToKnxValue(args.Value)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.Int32Value(null,
                                                                              new Values.ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer),
                                                                              _energyToKnxConverter.ToKnxValue(new WattHour((etsConfiguration.Thresholds
                                                                                                                                   .EnergyWattHour)))));

                            EnableCyclicTimer(_timers.CurrentPowerTimer);
                            break;

                        case DataTypes.Enums.CoSolarInverter.CoStatusInternalTemperature:
                        case DataTypes.Enums.CoSolarInverter.CoStatusErrorActive:
                        case DataTypes.Enums.CoSolarInverter.CoStatusLastErrorMessage:
                            // not forwarded as status values here
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (NotSupportedException)
                {
                    // A NotSupportedException means the inverter cannot provide this status. If
                    // the CO is associated on KNX the setup fails with the exception; otherwise it
                    // is only logged and the loop moves on to the next CO.
                    if (_appConnector.IsCoActive(absCo))
                    {
                        Logger.Fatal($"CO available on KNX, but inverter does not support status: {coInverter}, Inverter: {inverter.Value.HardwareInverterType}");
                        throw;
                    }

                    Logger.Info($"Web page CO not supported: {coInverter}, Inverter: {inverter.Value.HardwareInverterType}");
                }
            }
        }

        /// <summary>
        /// Mirrors the solar inverter setup for one battery entry, resolving relative COs from the
        /// entry's own Index rather than from a loop variable.
        /// </summary>
        private void SetupBatteryInverterSlotStatusEventing(in ETSConfiguration.EtsCommon etsConfiguration, BatteryInverterEntry inverter, Values.SendOnValueChanged sendOnChangeCurrentEnergyPower)
        {
            foreach (uint absCo in inverter.ActiveCommunicationObjectList)
            {
                var coInverter = CoConversions.ToCoBatteryInverterEnum(absCo, inverter.Index);

                try
                {
                    switch (coInverter)
                    {
                        case DataTypes.Enums.CoBatteryInverter.CoStatusFirmwareVersion:
                            inverter.BatteryInverter.FirmwareVersionChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value.Value); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.StringValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coInverter:G}"));
                            break;

                        case DataTypes.Enums.CoBatteryInverter.CoStatusSerialNumber:
                            inverter.BatteryInverter.SerialNumberChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.StringValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coInverter:G}"));
                            break;

                        case DataTypes.Enums.CoBatteryInverter.CoStatusState:
                            inverter.BatteryInverter.BatteryStatusChanged += (_, args) => { _knxValueSender?.SetValue(absCo, Convert.ToByte(args.Value)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.ByteValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coInverter:G}"));
                            break;

                        case DataTypes.Enums.CoBatteryInverter.CoStatusPowerTotal:
                            // Battery AC power uses the same converter, timer and threshold as
                            // solar power, and switches CurrentPowerTimer to auto-reset.
                            inverter.BatteryInverter.BatteryAcPowerChanged += (_, args) => { _knxValueSender?.SetValue(absCo, _powerToKnxConverter.ToKnxValue(args.Value)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.DoubleValue(null,
                                                                               new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                        _timers
                                                                                                           .CurrentPowerTimer),
                                                                               _powerToKnxConverter.ToKnxValue(new Watt(etsConfiguration
                                                                                                                       .Thresholds
                                                                                                                       .PowerWatt))));

                            EnableCyclicTimer(_timers.CurrentPowerTimer);
                            break;

                        case DataTypes.Enums.CoBatteryInverter.CoStatusSoC:
                            // State of charge is sent as a byte through ToKnxDpt5001, on change
                            // only and without a timer.
                            inverter.BatteryInverter.StateOfChargeChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value.ToKnxDpt5001()); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.ByteValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coInverter:G}"));
                            break;
                        // Charged and discharged energy and the error COs register nothing in this
                        // method.
                        case DataTypes.Enums.CoBatteryInverter.CoStatusEnergyCharged:
                        case DataTypes.Enums.CoBatteryInverter.CoStatusEnergyDischarged:
                        case DataTypes.Enums.CoBatteryInverter.CoStatusErrorActive:
                        case DataTypes.Enums.CoBatteryInverter.CoStatusLastErrorMessage:
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (NotSupportedException)
                {
                    // Same rule as for solar inverters: the exception is fatal only when the CO is
                    // associated on KNX.
                    if (_appConnector.IsCoActive(absCo))
                    {
                        Logger.Fatal($"CO available on KNX, but inverter does not support status: {coInverter}, Inverter: {inverter.HardwareInverterType}");
                        throw;
                    }

                    Logger.Info($"Web page CO not supported: {coInverter}, Inverter: {inverter.HardwareInverterType}");
                }
            }
        }

        /// <summary>
        /// For each active CO of the charge point in this slot, subscribes to the matching event,
        /// converts the value to its KNX form and registers the CO with the sender. Control and
        /// error COs need no sender entry here. An empty slot returns at once, and an unknown CO
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private void SetupChargePointSlotStatusEventing(in ETSConfiguration.EtsCommon etsConfiguration, uint index, Values.SendOnValueChanged sendOnChangeCurrentEnergyPower, Values.SendOnValueChanged sendOnChangeTemperature,
                                                        Values.SendOnValueChanged sendOnChangeError)
        {
            ChargePointEntry? chargePoint = _chargePointManager.ChargePointEntryCollection[index];

            if (chargePoint == null)
            {
                return;
            }

            foreach (uint absCo in chargePoint.Value.ActiveCommunicationObjectList)
            {
                var coChargePoint = CoConversions.ToCoChargePointEnum(absCo, index);

                try
                {
                    switch (coChargePoint)
                    {
                        case DataTypes.Enums.CoChargePoint.CoStatusChargePointState:
                            // The charge point state is sent as a byte through Convert.ToByte.
                            chargePoint.Value.ChargePoint.StatusChanged += (_, args) => { _knxValueSender?.SetValue(absCo, Convert.ToByte(args.Value)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.ByteValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusElectricVehicleConnected:
                            chargePoint.Value.ChargePoint.CarConnectionChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value == CarConnection.CarConnected); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.BoolValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusElectricVehicleCharging:
                            // Any non-zero charging state counts as charging.
                            chargePoint.Value.ChargePoint.ChargingStateChanged += (_, args) => { _knxValueSender?.SetValue(absCo, (uint)args.Value != 0); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.BoolValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;
                        case DataTypes.Enums.CoChargePoint.CoStatusChargingCompleted:
                            chargePoint.Value.ChargePoint.ChargingCompletedStateChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value == ChargingCompletedState.ChargingCompleted); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.BoolValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;
                        case DataTypes.Enums.CoChargePoint.CoStatusChargingInterruption:
                            // The bool is true when the charge point is not interrupted, the same
                            // sense GetInterruptionStateFromKnxValue uses when reading the control
                            // CO.
                            chargePoint.Value.ChargePoint.InterruptionStateChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value == InterruptionState.NotInterrupted); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.BoolValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusTemperatureAlert:
                            // Status connected to inside temperature
                            DataTypes.Structs.KnxValueSetCoFilter dataFilterKnxValueSets = new DataTypes.Structs.KnxValueSetCoFilter(
                                CoConversions.RelCoToAbsCo(DataTypes.Enums.CoChargePoint.CoStatusInternalTemperature, index),
                                new List<Values.ValueSetState> { Values.ValueSetState.ChangedKnx, Values.ValueSetState.Undefined });
                            // Makes the alert depend on this slot's internal temperature CO,
                            // filtered on its ChangedKnx and Undefined value set states. The alert
                            // value then goes out through the co-dependent sender, which
                            // dereferences _knxValueSenderCoDependent directly during setup.
                            _knxValueSenderCoDependent.SetupDependencies(absCo, dataFilterKnxValueSets);

                            chargePoint.Value.ChargePoint.TemperatureWarningChanged += (_, args) => { _knxValueSenderCoDependent?.SetValue(absCo, args.Value == TemperatureWarning.OverTemp); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.BoolValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"), NotifyDependentCaller.Enabled);
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargeCurrentSetpoint:
                            chargePoint.Value.ChargePoint.ChargingCurrentSetpointChanged += (_, args) => { _knxValueSender?.SetValue(absCo, _currentToKnxConverter.ToKnxValue(args.Value)); };

                            // The setpoint uses the DPT code to choose between unsigned 16-bit and
                            // double, but has no cyclic timer and no threshold, unlike the current
                            // sum and phase currents.
                            if (etsConfiguration.CurrentDptCode == 1)
                            {
                                _knxValueSender?.SetupValue(absCo,
                                                            new Values.UShortValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                            new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            }
                            else
                            {
                                _knxValueSender?.SetupValue(absCo,
                                                            new Values.DoubleValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                            new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            }

                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargeStartTime:
                            // Start and end timestamps are sent as time of day through
                            // TimeStampToKnxTimeOfDay.
                            chargePoint.Value.ChargePoint.TimeStampStartChargingChanged += (_, args) => { _knxValueSender?.SetValue(absCo, TimeStampToKnxTimeOfDay(args.Value)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.DptTimeOfDayValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargeEndTime:
                            chargePoint.Value.ChargePoint.TimeStampEndChargingChanged += (_, args) => { _knxValueSender?.SetValue(absCo, TimeStampToKnxTimeOfDay(args.Value)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.DptTimeOfDayValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargeDuration:
                            // The duration is sent in whole seconds. Convert.ToInt32 rounds half
                            // to even, so 90.5 s becomes 90 and 91.5 s becomes 92.
                            chargePoint.Value.ChargePoint.LastChargingDurationChanged += (_, args) => { _knxValueSender?.SetValue(absCo, Convert.ToInt32(args.Value.TotalSeconds)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.Int32Value(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusElectricVehicleId:
                            chargePoint.Value.ChargePoint.CarIDChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.StringValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargePointSerialNumber:
                            chargePoint.Value.ChargePoint.SerialNumberChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.StringValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargePointFirmwareVersion:
                            chargePoint.Value.ChargePoint.FirmwareVersionChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value.Value); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.StringValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusRFIDTag:
                            chargePoint.Value.ChargePoint.RFIDTagChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.StringValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusBoost:
                            // Boost and priority get a sender entry but no event subscription.
                            // Priority is written from Run and from the priority control request.
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.BoolValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusPriority:
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.BoolValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));

                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusPhaseSwitching:
                            // True unless the phase setting, taken as if switching were completed,
                            // is single phase.
                            chargePoint.Value.ChargePoint.NumberOfPhasesChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value.AssumeSwitchingAsCompleted() != SelectablePhases.SinglePhase); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.BoolValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusExternalContactor:
                            // The bool is true whenever the contactor is not Activated.
                            chargePoint.Value.ChargePoint.SwitchContactorSignal += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value != ContactorState.Activated); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.BoolValue(null, new Values.ValueSettings(Values.SendOnValueChanged.Enabled)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargeCurrentSum:
                            // The current sum and the phase currents all use the current send
                            // behavior, CurrentPowerTimer and the milliampere threshold, with the
                            // DPT code choosing the value type.
                            chargePoint.Value.ChargePoint.ChargingCurrentSumChanged += (_, args) => { _knxValueSender?.SetValue(absCo, _currentToKnxConverter.ToKnxValue(args.Value)); };
                            if (etsConfiguration.CurrentDptCode == 1)
                            {
                                _knxValueSender?.SetupValue(absCo,
                                                            new Values.UShortValue(null,
                                                                                   new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                            _timers
                                                                                                               .CurrentPowerTimer), (ushort)_currentToKnxConverter
                                                                                      .ToKnxValue(new MilliAmpere(etsConfiguration
                                                                                                                     .Thresholds
                                                                                                                     .CurrentMilliAmpere))));
                            }
                            else
                            {
                                _knxValueSender?.SetupValue(absCo,
                                                            new Values.DoubleValue(null,
                                                                                   new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                            _timers
                                                                                                               .CurrentPowerTimer), (double)_currentToKnxConverter
                                                                                      .ToKnxValue(new MilliAmpere(etsConfiguration
                                                                                                                     .Thresholds
                                                                                                                     .CurrentMilliAmpere))));
                            }

                            EnableCyclicTimer(_timers.CurrentPowerTimer);

                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargeCurrentL1:
                            chargePoint.Value.ChargePoint.ChargingCurrentL1Changed += (_, args) => { _knxValueSender?.SetValue(absCo, _currentToKnxConverter.ToKnxValue(args.Value)); };

                            if (etsConfiguration.CurrentDptCode == 1)
                            {
                                _knxValueSender?.SetupValue(absCo,
                                                            new Values.UShortValue(null,
                                                                                   new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                            _timers
                                                                                                               .CurrentPowerTimer), (ushort)_currentToKnxConverter
                                                                                      .ToKnxValue(new MilliAmpere(etsConfiguration
                                                                                                                     .Thresholds
                                                                                                                     .CurrentMilliAmpere))));
                            }
                            else
                            {
                                _knxValueSender?.SetupValue(absCo,
                                                            new Values.DoubleValue(null,
                                                                                   new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                            _timers
                                                                                                               .CurrentPowerTimer), (double)_currentToKnxConverter
                                                                                      .ToKnxValue(new MilliAmpere(etsConfiguration
                                                                                                                     .Thresholds
                                                                                                                     .CurrentMilliAmpere))));
                            }

                            EnableCyclicTimer(_timers.CurrentPowerTimer);

                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargeCurrentL2:
                            chargePoint.Value.ChargePoint.ChargingCurrentL2Changed += (_, args) => { _knxValueSender?.SetValue(absCo, _currentToKnxConverter.ToKnxValue(args.Value)); };

                            if (etsConfiguration.CurrentDptCode == 1)
                            {
                                _knxValueSender?.SetupValue(absCo,
                                                            new Values.UShortValue(null,
                                                                                   new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                            _timers
                                                                                                               .CurrentPowerTimer), (ushort)_currentToKnxConverter
                                                                                      .ToKnxValue(new MilliAmpere(etsConfiguration
                                                                                                                     .Thresholds
                                                                                                                     .CurrentMilliAmpere))));
                            }
                            else
                            {
                                _knxValueSender?.SetupValue(absCo,
                                                            new Values.DoubleValue(null,
                                                                                   new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                            _timers
                                                                                                               .CurrentPowerTimer), (double)_currentToKnxConverter
                                                                                      .ToKnxValue(new MilliAmpere(etsConfiguration
                                                                                                                     .Thresholds
                                                                                                                     .CurrentMilliAmpere))));
                            }

                            EnableCyclicTimer(_timers.CurrentPowerTimer);

                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargeCurrentL3:
                            chargePoint.Value.ChargePoint.ChargingCurrentL3Changed += (_, args) => { _knxValueSender?.SetValue(absCo, _currentToKnxConverter.ToKnxValue(args.Value)); };

                            if (etsConfiguration.CurrentDptCode == 1)
                            {
                                _knxValueSender?.SetupValue(absCo,
                                                            new Values.UShortValue(null,
                                                                                   new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                            _timers
                                                                                                               .CurrentPowerTimer), (ushort)_currentToKnxConverter
                                                                                      .ToKnxValue(new MilliAmpere(etsConfiguration
                                                                                                                     .Thresholds
                                                                                                                     .CurrentMilliAmpere))));
                            }
                            else
                            {
                                _knxValueSender?.SetupValue(absCo,
                                                            new Values.DoubleValue(null,
                                                                                   new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                            _timers
                                                                                                               .CurrentPowerTimer), (double)_currentToKnxConverter
                                                                                      .ToKnxValue(new MilliAmpere(etsConfiguration
                                                                                                                     .Thresholds
                                                                                                                     .CurrentMilliAmpere))));
                            }

                            EnableCyclicTimer(_timers.CurrentPowerTimer);

                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargePowerSum:
                            // Power values use a double with the Watt threshold, and energy values
                            // an Int32 with the Watt-hour threshold, all on CurrentPowerTimer.
                            chargePoint.Value.ChargePoint.ChargingPowerSumChanged += (_, args) => { _knxValueSender?.SetValue(absCo, _powerToKnxConverter.ToKnxValue(args.Value)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.DoubleValue(null,
                                                                               new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                        _timers.CurrentPowerTimer),
                                                                               _powerToKnxConverter.ToKnxValue(new Watt(etsConfiguration
                                                                                                                       .Thresholds
                                                                                                                       .PowerWatt))));

                            EnableCyclicTimer(_timers.CurrentPowerTimer);

                            break;
                        case DataTypes.Enums.CoChargePoint.CoStatusChargePowerL1:
                            chargePoint.Value.ChargePoint.ChargingPowerL1Changed += (_, args) => { _knxValueSender?.SetValue(absCo, _powerToKnxConverter.ToKnxValue(args.Value)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.DoubleValue(null,
                                                                               new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                        _timers.CurrentPowerTimer),
                                                                               _powerToKnxConverter.ToKnxValue(new Watt(etsConfiguration
                                                                                                                       .Thresholds
                                                                                                                       .PowerWatt))));

                            EnableCyclicTimer(_timers.CurrentPowerTimer);

                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargePowerL2:
                            chargePoint.Value.ChargePoint.ChargingPowerL2Changed += (_, args) => { _knxValueSender?.SetValue(absCo, _powerToKnxConverter.ToKnxValue(args.Value)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.DoubleValue(null,
                                                                               new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                        _timers.CurrentPowerTimer),
                                                                               _powerToKnxConverter.ToKnxValue(new Watt(etsConfiguration
                                                                                                                       .Thresholds
                                                                                                                       .PowerWatt))));

                            EnableCyclicTimer(_timers.CurrentPowerTimer);

                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargePowerL3:
                            chargePoint.Value.ChargePoint.ChargingPowerL3Changed += (_, args) => { _knxValueSender?.SetValue(absCo, _powerToKnxConverter.ToKnxValue(args.Value)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.DoubleValue(null,
                                                                               new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                        _timers.CurrentPowerTimer),
                                                                               _powerToKnxConverter.ToKnxValue(new Watt(etsConfiguration
                                                                                                                       .Thresholds
                                                                                                                       .PowerWatt))));

                            EnableCyclicTimer(_timers.CurrentPowerTimer);

                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargeEnergyLastCharge:
                            chargePoint.Value.ChargePoint.EnergyConsumptionLastChargeChanged += (_, args) => { _knxValueSender?.SetValue(absCo, _energyToKnxConverter.ToKnxValue(args.Value)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.Int32Value(null,
                                                                              new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                       _timers
                                                                                                          .CurrentPowerTimer),
                                                                              _energyToKnxConverter.ToKnxValue(new WattHour((etsConfiguration.Thresholds.EnergyWattHour)))));

                            EnableCyclicTimer(_timers.CurrentPowerTimer);

                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusChargeEnergyTotal:
                            chargePoint.Value.ChargePoint.EnergyConsumptionTotalChanged += (_, args) => { _knxValueSender?.SetValue(absCo, _energyToKnxConverter.ToKnxValue(args.Value)); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.Int32Value(null,
                                                                              new Values.ValueSettings(sendOnChangeCurrentEnergyPower,
                                                                                                       _timers
                                                                                                          .CurrentPowerTimer),
                                                                              _energyToKnxConverter.ToKnxValue(new WattHour(etsConfiguration.Thresholds.EnergyWattHour))));

                            EnableCyclicTimer(_timers.CurrentPowerTimer);

                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusInternalTemperature:
                            // The temperature goes out in degrees Celsius through the co-dependent
                            // sender. Every value sent by the main sender is passed on to the
                            // co-dependent one, so the temperature alert can react to temperature
                            // sends.
                            chargePoint.Value.ChargePoint.InternalTemperatureChanged += (_, args) => { _knxValueSenderCoDependent.SetValue(absCo, args.Value.AsDegCelsius); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.DoubleValue(null,
                                                                               new Values.ValueSettings(sendOnChangeTemperature, _timers.TemperatureTimer),
                                                                               etsConfiguration.Thresholds.TemperatureKelvin),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"), NotifyDependentCaller.Enabled);
                            _knxValueSender.RaiseKnxValueSentEvent +=
                                (_, args) =>
                                {
                                    _knxValueSenderCoDependent.OnRaiseKnxValueSentEvent(args);
                                };
                            EnableCyclicTimer(_timers.TemperatureTimer);

                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusErrorMessage1:
                            // The four error message COs all subscribe to FaultStateChanged, each
                            // picking its own info string, and use the error send behavior with
                            // FaultTimer.
                            chargePoint.Value.ChargePoint.FaultStateChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value.Info1AsString); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.StringValue(null, new Values.ValueSettings(sendOnChangeError, _timers.FaultTimer)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusErrorMessage2:
                            chargePoint.Value.ChargePoint.FaultStateChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value.Info2AsString); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.StringValue(null, new Values.ValueSettings(sendOnChangeError, _timers.FaultTimer)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusErrorMessage3:
                            chargePoint.Value.ChargePoint.FaultStateChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value.Info3AsString); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.StringValue(null, new Values.ValueSettings(sendOnChangeError, _timers.FaultTimer)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusErrorMessage4:
                            chargePoint.Value.ChargePoint.FaultStateChanged += (_, args) => { _knxValueSender?.SetValue(absCo, args.Value.Info4AsString); };
                            _knxValueSender?.SetupValue(absCo,
                                                        new Values.StringValue(null, new Values.ValueSettings(sendOnChangeError, _timers.FaultTimer)),
                                                        new Tools.ValueLogSettings(Tools.ValueLogType.ChangedOnly, $"{coChargePoint:G}"));
                            break;

                        case DataTypes.Enums.CoChargePoint.CoControlStartStopLoading:
                        case DataTypes.Enums.CoChargePoint.CoControlChargingInterruption:
                        case DataTypes.Enums.CoChargePoint.CoControlUnlockPlug:
                        case DataTypes.Enums.CoChargePoint.CoControlChargeCurrentSetpoint:
                        case DataTypes.Enums.CoChargePoint.CoControlBoost:
                        case DataTypes.Enums.CoChargePoint.CoControlPriority:
                        case DataTypes.Enums.CoChargePoint.CoControlPhaseSwitching:
                            // control COs not used for sending KNX values
                            break;

                        case DataTypes.Enums.CoChargePoint.CoStatusErrorActive:
                        case DataTypes.Enums.CoChargePoint.CoStatusLastErrorMessage:
                            // handled by the error eventing
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (NotSupportedException)
                {
                    // Same rule as for inverters: an unsupported status is fatal only when its CO
                    // is associated on KNX.
                    if (_appConnector.IsCoActive(absCo))
                    {
                        Logger.Fatal($"CO available on KNX, but charge point does not support status: {coChargePoint}, Charge point: {chargePoint.Value.ChargePointType}");
                        throw;
                    }

                    Logger.Info($"Web page CO not supported: {coChargePoint}, Charge point: {chargePoint.Value.ChargePointType}");
                }
            }
        }

        private static IPelviViaLoaderInterfaces.DptTimeOfDay TimeStampToKnxTimeOfDay(TimeSpan timeStamp)
        {
            // Duration() makes a negative offset positive, so -01:30:00 is sent as 01:30:00. Only
            // the Hours, Minutes and Seconds parts are used, so whole days are dropped: 1.02:05:00
            // becomes 02:05:00. The day of week is always NoDay.
            TimeSpan absTimeStamp = timeStamp.Duration();
            return new IPelviViaLoaderInterfaces.DptTimeOfDay(
                                                            (byte)absTimeStamp.Hours,
                                                            (byte)absTimeStamp.Minutes,
                                                            (byte)absTimeStamp.Seconds,
                                                            IPelviViaLoaderInterfaces.DayOfWeek.NoDay);
        }

        /// <summary>
        /// Only turns on auto-reset and ignores a null timer; the timers are started in Run through
        /// _timers.Start.
        /// </summary>
        private static void EnableCyclicTimer(ITimer timer)
        {
            if (timer == null)
            {
                return;
            }

            timer.AutoReset = true;
        }

        /// <summary>
        /// Registers the COs whose values are initialized at startup: the gateway interruption
        /// control, each associated DLM input, the charging mode state and, per configured charge
        /// point, the interruption, priority, boost and energy total COs found in its active list.
        /// Without a handler it logs and returns.
        /// </summary>
        private void SetupCosForInitialization()
        {
            if (_valueInitializationHandler == null)
            {
                Logger.Error($"The {nameof(ValueInitializationHandler)} instance is null.");
                return;
            }

            List<DataTypes.Enums.CoGateway> gatewayCos = new List<DataTypes.Enums.CoGateway>
                                                         {
                                                             DataTypes.Enums.CoGateway.CoControlDistributionSystemOperatorInterruption
                                                         };

            List<DataTypes.Enums.CoDynamicLoadManagement> loadManagementCos =
                new List<DataTypes.Enums.CoDynamicLoadManagement>
                {
                    DataTypes.Enums.CoDynamicLoadManagement.CoControlCurrentL1,
                    DataTypes.Enums.CoDynamicLoadManagement.CoControlCurrentL2,
                    DataTypes.Enums.CoDynamicLoadManagement.CoControlCurrentL3,
                    DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerL1,
                    DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerL2,
                    DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerL3,
                    DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerFeedInL1,
                    DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerFeedInL2,
                    DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerFeedInL3
                };

            foreach (DataTypes.Enums.CoGateway gatewayCo in gatewayCos.Where(gatewayCo => _appConnector.IsCoActive((uint)gatewayCo)))
            {
                _valueInitializationHandler.AddInitializeCo((uint)gatewayCo);
            }

            foreach (DataTypes.Enums.CoDynamicLoadManagement loadManagementCo in loadManagementCos.Where(loadManagementCo => _appConnector.IsCoActive((uint)loadManagementCo)))
            {
                _valueInitializationHandler.AddInitializeCo((uint)loadManagementCo);
            }

            // charging mode handling
            if (_appConnector.IsCoActive((uint)DataTypes.Enums.CoDynamicLoadManagement.ChargingModeState))
            {
                _valueInitializationHandler.AddInitializeCo((uint)DataTypes.Enums.CoDynamicLoadManagement.ChargingModeState);
            }

            List<DataTypes.Enums.CoChargePoint> chargePointCosList =
                new List<DataTypes.Enums.CoChargePoint>
                {
                    DataTypes.Enums.CoChargePoint.CoControlChargingInterruption,
                    DataTypes.Enums.CoChargePoint.CoControlPriority,
                    DataTypes.Enums.CoChargePoint.CoControlBoost,
                    DataTypes.Enums.CoChargePoint.CoStatusChargeEnergyTotal
                };

            if (chargePointCosList.Count > 0)
            {
                foreach ((_, ChargePointEntry? chargePointEntry) in _chargePointManager.ChargePointEntryCollection)
                {
                    if (chargePointEntry == null)
                    {
                        continue;
                    }

                    List<uint> activeCos = chargePointEntry.Value.ActiveCommunicationObjectList;

                    if (activeCos == null || activeCos.Count == 0)
                    {
                        continue;
                    }

                    foreach (DataTypes.Enums.CoChargePoint chargePointCo in chargePointCosList)
                    {
                        // The relative CO is made absolute with the entry's own Index and added
                        // only if that absolute CO is in the entry's active list, so each charge
                        // point contributes at most four COs.
                        uint coAbs = CoConversions.RelCoToAbsCo(chargePointCo, chargePointEntry.Value.Index);

                        if (activeCos.Contains(coAbs))
                        {
                            _valueInitializationHandler.AddInitializeCo(coAbs);
                        }
                    }
                }
            }
        }

        private static InterruptionState GetInterruptionStateFromKnxValue(object value)
        {
            // false means Interrupted and true means NotInterrupted. A value that is not a boxed
            // bool throws InvalidCastException.
            return !(bool)value ? InterruptionState.Interrupted : InterruptionState.NotInterrupted;
        }

        /// <summary>
        /// Handles a <see cref="ReqData"/> instance, representing a communication request from the bus (e.g. knx value updated).
        /// </summary>
        /// <param name="reqData">Request data.</param>
        public void HandleRequest(ReqData reqData)
        {
            // Dispatches in a fixed order: gateway, then load management, then the charging-mode
            // range, then charge point COs. Exceptions are only logged here, unlike
            // OnValueReceived, which rethrows everything except NullReferenceException, so no
            // exception leaves this method.
            try
            {
                if (TryHandleAsGatewayRequest(reqData))
                {
                    return;
                }

                if (TryHandleAsDlmRequest(reqData))
                {
                    return;
                }

                if (reqData.CO is >= (uint)DataTypes.Enums.CoDynamicLoadManagement.ChargingModeMin and <= (uint)DataTypes.Enums.CoDynamicLoadManagement.ChargingModeMax)
                {
                    switch ((DataTypes.Enums.CoDynamicLoadManagement)reqData.CO)
                    {
                        // ChargingMode and ChargingModeState both set the active mode and differ
                        // only in the error logged. _loadManager is used without ?., so with no
                        // load manager this throws NullReferenceException, which the catch below
                        // logs.
                        case DataTypes.Enums.CoDynamicLoadManagement.ChargingMode:
                            if (!_loadManager.SetActiveChargingMode((ChargingMode)reqData.Value))
                            {
                                Logger.Error($"Failed to set charging mode to {reqData.Value}");
                            }

                            break;

                        case DataTypes.Enums.CoDynamicLoadManagement.ChargingModeState:
                            if (!_loadManager.SetActiveChargingMode((ChargingMode)reqData.Value))
                            {
                                Logger.Error($"Initialization of the saved charging mode {reqData.Value} has failed.");
                            }

                            break;

                        default:
                            Logger.Info($"ChargingMode {reqData.CO} currently not implemented");
                            break;
                    }

                    return;
                }

                HandleAsChargePointRequest(reqData);
            }
            catch (NullReferenceException e)
            {
                Logger.Error($"Processing request failed for co {reqData.CO} with value {reqData.Value}: {e.Message}");
            }
            catch (Exception e)
            {
                Logger.Error($"Processing request failed for co {reqData.CO} with value {reqData.Value}", e);
            }
        }

        /// <summary>
        /// Returns true for any gateway CO it consumed, including the status COs it ignores, and
        /// false for everything else.
        /// </summary>
        private bool TryHandleAsGatewayRequest(ReqData reqData)
        {
            switch ((DataTypes.Enums.CoGateway)reqData.CO)
            {
                case DataTypes.Enums.CoGateway.CoControlDistributionSystemOperatorInterruption:
                    Logger.Info($"OnValueReceived for gateway co {reqData.CO} with value {reqData.Value}.");

                    // The state is applied to each charge point in turn, blocking on each with
                    // Wait(). A failing switch throws out of this loop, leaving later charge
                    // points and the status echo untouched. On success, the raw received value is
                    // echoed to the status CO.
                    InterruptionState state = GetInterruptionStateFromKnxValue(reqData.Value);

                    if (_chargePointManager != null)
                    {
                        foreach ((_, ChargePointEntry? chargePointEntry) in _chargePointManager.ChargePointEntryCollection)
                        {
                            if (chargePointEntry != null)
                            {
                                Logger.Debug($"Switching GridInterruption on ChargePoint {chargePointEntry.Value.Index + 1} to {state}.");
                                chargePointEntry.Value.ChargePoint.SwitchGridInterruptionState(state).Wait();
                            }
                        }
                    }

                    _knxValueSender?.SetValue((uint)DataTypes.Enums.CoGateway.CoStatusDistributionSystemOperatorInterruption, reqData.Value);
                    return true;
                case DataTypes.Enums.CoGateway.CoStatusDistributionSystemOperatorInterruption:
                case DataTypes.Enums.CoGateway.CoStatusGatewayErrorActive:
                case DataTypes.Enums.CoGateway.CoStatusGatewayLastErrorMessage:
                    break;
                default:
                    return false;
            }
            
            return true;
        }

        private bool TryHandleAsDlmRequest(ReqData reqData)
        {
            // Derives power from the received current only for older PDB versions. When PV is
            // supported, CheckRequiredDlmCOsActive requires the power COs, so power arrives on its
            // own.
            void SetOptionalPowerFromCurrent(Phase phase)
            {
                if (IsPvSupportedInCurrentPdb)
                {
                    return;
                }

                // as yields null for a value that is not a CurrentValue, and that null is passed
                // on to the PowerValue.
                var val = reqData.Value as CurrentValue;

                switch (phase)
                {
                    case Phase.L1:
                        _loadManager?.SetSmartMeterPowerL1(new PowerValue(val));
                        break;

                    case Phase.L2:
                        _loadManager?.SetSmartMeterPowerL2(new PowerValue(val));
                        break;

                    case Phase.L3:
                        _loadManager?.SetSmartMeterPowerL3(new PowerValue(val));
                        break;
                }
            }

            switch ((DataTypes.Enums.CoDynamicLoadManagement)reqData.CO)
            {
                case DataTypes.Enums.CoDynamicLoadManagement.CoControlCurrentL1:
                    _loadManager?.SetSmartMeterCurrentL1(reqData.Value as CurrentValue);
                    SetOptionalPowerFromCurrent(Phase.L1);
                    return true;

                case DataTypes.Enums.CoDynamicLoadManagement.CoControlCurrentL2:
                    _loadManager?.SetSmartMeterCurrentL2(reqData.Value as CurrentValue);
                    SetOptionalPowerFromCurrent(Phase.L2);
                    return true;

                case DataTypes.Enums.CoDynamicLoadManagement.CoControlCurrentL3:
                    _loadManager?.SetSmartMeterCurrentL3(reqData.Value as CurrentValue);
                    SetOptionalPowerFromCurrent(Phase.L3);
                    return true;

                case DataTypes.Enums.CoDynamicLoadManagement.CoControlSmartMeterMonitoring:
                    _loadManager?.SmartMeterMonitoringObjectTriggered();
                    return true;

                case DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerL1:
                    // Power and feed-in values both end up as the phase's smart meter power,
                    // converted by that phase's modifier with ConvertPower or ConvertPowerFeedIn.
                    // Without modifiers, null is passed.
                    _loadManager?.SetSmartMeterPowerL1(_powerInputModifierL1?.ConvertPower(reqData.Value as PowerValue));
                    return true;

                case DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerL2:
                    _loadManager?.SetSmartMeterPowerL2(_powerInputModifierL2?.ConvertPower(reqData.Value as PowerValue));
                    return true;

                case DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerL3:
                    _loadManager?.SetSmartMeterPowerL3(_powerInputModifierL3?.ConvertPower(reqData.Value as PowerValue));
                    return true;

                case DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerFeedInL1:
                    _loadManager?.SetSmartMeterPowerL1(_powerInputModifierL1?.ConvertPowerFeedIn(reqData.Value as PowerValue));
                    return true;

                case DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerFeedInL2:
                    _loadManager?.SetSmartMeterPowerL2(_powerInputModifierL2?.ConvertPowerFeedIn(reqData.Value as PowerValue));
                    return true;

                case DataTypes.Enums.CoDynamicLoadManagement.CoControlPowerFeedInL3:
                    _loadManager?.SetSmartMeterPowerL3(_powerInputModifierL3?.ConvertPowerFeedIn(reqData.Value as PowerValue));
                    return true;
                case DataTypes.Enums.CoDynamicLoadManagement.CoControlActivePeakConsumptionDevice:
                    // Only true values reach this case, because OnValueReceived queues nothing
                    // else for this CO.
                    _loadManager?.PeakConsumerTriggered();
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Deconstructs the CO mapping; a null result throws NullReferenceException, which
        /// HandleRequest logs.
        /// </summary>
        private void HandleAsChargePointRequest(ReqData reqData)
        {
            (IGridInterruptableChargePoint chargePoint, uint cpIndex, DataTypes.Enums.CoChargePoint savedCo) = _chargePointManager.GetChargePointForCo(reqData.CO);

            Logger.Info($"OnValueReceived for co {reqData.CO} ({savedCo:G}) with value {reqData.Value}.");

            switch (savedCo)
            {
                case DataTypes.Enums.CoChargePoint.CoControlBoost:
                    SlotNumber slot = SlotNumber.FromIndex(cpIndex);
                    if (_boostResetManagers.TryGetValue(slot, out IBoostResetManager boostResetManager))
                    {
                        // true sets boost Active and false sets it Inactive; a value that is not a
                        // bool throws InvalidCastException.
                        boostResetManager.SwitchBoostState((bool)reqData.Value ? BoostState.Active : BoostState.Inactive);
                    }
                    else if (_loadManager != null)
                    {
                        Logger.Error($"No registered BoostResetManager for Slot {slot} on request.");
                    }

                    break;

                case DataTypes.Enums.CoChargePoint.CoControlPriority:
                    bool newPriorityState = (bool)reqData.Value;
                    // Priority goes to the load manager and is mirrored on the status CO, as in
                    // Run.
                    _loadManager?.SetConsumerPrioState(SlotNumber.FromIndex(cpIndex), newPriorityState);
                    _knxValueSender?.SetValue(CoConversions.RelCoToAbsCo(DataTypes.Enums.CoChargePoint.CoStatusPriority, cpIndex), newPriorityState);
                    break;

                case DataTypes.Enums.CoChargePoint.CoStatusChargeEnergyTotal:
                    // Expects the EnergyValue built in OnValueReceived; any other value becomes
                    // null.
                    chargePoint.SetEnergyConsumptionTotal(reqData.Value as EnergyValue);
                    break;

                default:
                    // Remaining COs are delegated to the value processor's operation for this
                    // charge point and CO. With no processor or no operation, the value is
                    // ignored.
                    ChargePointOperation operation = _chargePointValueProcessor?.ChargePointOperationAction(chargePoint, savedCo);

                    if (operation == null)
                    {
                        return;
                    }

                    operation(reqData.Value);
                    break;
            }
        }

        /// <summary>
        /// Builds a serial adapter from the settings' line parameters with fixed timeouts of 200 ms
        /// for reads and 50 ms for writes; the baud rate is cast to int.
        /// </summary>
        private static ISerialPortAdapter CreateSerialPortConnection(ModbusSerialSettings settings, string portName) =>
            new SerialPortAdapter(new SerialPort
                                  {
                                      PortName = portName,
                                      BaudRate = (int)settings.Baudrate,
                                      DataBits = settings.DataBits,
                                      Parity = settings.Parity,
                                      StopBits = settings.StopBits,
                                      ReadTimeout = 200,
                                      WriteTimeout = 50
                                  });

        /// <summary>
        /// Wraps a new TcpClient for the given address family and passes the timeout to the
        /// adapter.
        /// </summary>
        private static ITcpClientAdapter CreateTcpClientConnection(AddressFamily ipAddressFamily, TimeSpan timeout)
        {
            return new TcpClientAdapter(new TcpClient(ipAddressFamily), timeout);
        }
    }
}
