/*
 * Builds the solar and battery inverter objects for each configured slot, and maps communication
 * object (CO) numbers to the inverter that serves them. CreateInverters first disposes any earlier
 * inverters. It then walks the solar slots of the ETS configuration, creating a SunSpec-based
 * inverter per manufacturer and model, connecting it to the shared Modbus manager and recording
 * its active CO numbers. A solar slot that names a battery slot also registers the same object as
 * a battery entry. Each slot's work goes through the HardwareConfigurationSanitizer, whose flagged
 * slots raise one exception once every slot has been processed.
 */
using ModbusCommunicationManager.Interfaces;
using System;
using System.Collections.Generic;
using FentaTo.DataTypes.Enums;
using FentaTo.Exceptions;
using FentaTo.ETSConfiguration;
using HardwareComponentsShared;
using HardwareInverter.Interfaces;
using log4net;
using System.Linq;
using UnitValues;

namespace FentaTo
{
    /// <summary>
    /// Both collections are filled by CreateInverters and read by the two GetXForCo lookups; the
    /// instance owns the inverters it stores and releases them on Dispose or on the next
    /// CreateInverters call.
    /// </summary>
    public sealed class InverterManager : IInverterManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(InverterManager).FullName);
        /// <summary>
        /// Set by Dispose(bool); the public Dispose uses it to run only once, and CreateInverters
        /// restores it after its own internal Dispose call.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Gets a list of COs to be shown to the user / added to the webpage.
        /// We are not sure if all COs defined in this enum are also supported by all inverters.
        /// If they are used automatically depends on this.
        /// </summary>
        public static readonly List<CoSolarInverter> WebPageSolarCOs = new()
        {
            CoSolarInverter.CoStatusState,
            CoSolarInverter.CoStatusSerialNumber,
            CoSolarInverter.CoStatusFirmwareVersion,
            CoSolarInverter.CoStatusErrorActive,
            CoSolarInverter.CoStatusLastErrorMessage
        };

        /// <summary>
        /// Gets a list of COs to be shown to the user / added to the webpage.
        /// We are not sure if all COs defined in this enum are also supported by all inverters.
        /// If they are used automatically depends on this.
        /// </summary>
        public static readonly List<CoBatteryInverter> WebPageBatteryCOs = new()
        {
            CoBatteryInverter.CoStatusState,
            CoBatteryInverter.CoStatusSerialNumber,
            CoBatteryInverter.CoStatusFirmwareVersion,
            CoBatteryInverter.CoStatusErrorActive,
            CoBatteryInverter.CoStatusLastErrorMessage
        };

        /// <summary>
        /// Called with absolute CO numbers (enum value plus slot offset) to decide which COs of a
        /// slot are active; COs in the web page lists are added without calling it.
        /// </summary>
        private readonly Func<uint, bool> _isCoActivePredicate;
        /// <summary>
        /// Handed to every created inverter through InitModbusConnection, so all inverters share
        /// this one communication manager.
        /// </summary>
        private readonly IModbusCommunicationManager _commManager;
        /// <summary>
        /// Kept for the lifetime of the manager, so the slots it records in SlotsWithConfigError
        /// are what CreateInverters checks after the solar and battery passes.
        /// </summary>
        private readonly HardwareConfigurationSanitizer _hardwareConfigurationSanitizer;

        /// <summary>
        /// Keyed by zero-based slot index; a null value marks a slot that exists but has no usable
        /// inverter, which GetSolarInverterForCo reports as a missing entry rather than out of
        /// scope.
        /// </summary>
        public Dictionary<uint, SolarInverterEntry?> SolarInverterEntryCollection { get; } = new();

        /// <summary>
        /// Holds both battery slots from the configuration and hybrid entries that reuse a solar
        /// inverter object; hybrid entries carry a non-null HybridSolarSlot.
        /// </summary>
        public Dictionary<uint, BatteryInverterEntry?> BatteryInverterEntryCollection { get; } = new();

        public InverterManager(
            Func<uint, bool> isCoActivePredicate,
            IModbusCommunicationManager commManager,
            HardwareConfigurationSanitizer? hardwareConfigurationSanitizer = null)
        {
            _isCoActivePredicate = isCoActivePredicate;
            _commManager = commManager;
            // When no sanitizer is injected, one is built with this class's logger.
            _hardwareConfigurationSanitizer = hardwareConfigurationSanitizer ?? new HardwareConfigurationSanitizer(Logger);
            // Pre-filling a null entry for every slot lets lookups made before CreateInverters
            // find the slot key and return an empty result instead of treating the CO as out of
            // scope.
            for (uint i = 0; i < IDeviceConfigService.CountOfSolarInverter; ++i)
            {
                SolarInverterEntryCollection[i] = null;
            }
            for (uint i = 0; i < IDeviceConfigService.CountOfBatteryInverter; ++i)
            {
                BatteryInverterEntryCollection[i] = null;
            }
        }

        ~InverterManager()
        {
            // Called only from the finalizer, so it passes false and only marks the instance
            // disposed; the inverters are released solely through the public Dispose or
            // CreateInverters.
            Dispose(false);
        }

        /// <summary>
        /// With disposing true, each stored inverter is disposed and both collections are emptied;
        /// the flag is set in either case.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var entry in SolarInverterEntryCollection)
                {
                    entry.Value?.SolarInverter.Dispose();
                }
                foreach (var entry in BatteryInverterEntryCollection)
                {
                    // Hybrid entries are skipped because their BatteryInverter is the same object
                    // as a solar entry's SolarInverter, which the loop above has already disposed;
                    // the pattern also skips null slots.
                    if (entry.Value is { HybridSolarSlot: null })
                    {
                        entry.Value?.BatteryInverter.Dispose();
                    }
                }
                SolarInverterEntryCollection.Clear();
                BatteryInverterEntryCollection.Clear();
            }
            _disposed = true;
        }

        public void Dispose()
        {
            // A second call returns here, so inverters are never disposed twice through this
            // method.
            if (_disposed) return;

            Dispose(true);
            // The finalizer has nothing left to do once the managed cleanup ran.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Can be called repeatedly; each call throws away the previous inverters and rebuilds both
        /// collections from the given configuration.
        /// </summary>
        public void CreateInverters(EtsConfiguration etsConfiguration, InverterErrorHandlerDelegateProviderGetter getErrorHandlerDelegates)
        {
            // Dispose(true) would leave the flag set, so it is saved and restored; otherwise a
            // later public Dispose would return early and never dispose the inverters created
            // below.
            var wasDisposed = _disposed;
            Dispose(true);
            _disposed = wasDisposed;
            SolarInverterEntryCollection.Clear();
            BatteryInverterEntryCollection.Clear();

            // Solar slots go first because hybrid solar inverters add battery entries that the
            // check below depends on.
            HandleSolarInverters(etsConfiguration, getErrorHandlerDelegates);

            // Battery slots from the configuration are visited only when battery use is enabled
            // and the solar pass registered no hybrid battery entry.
            if (etsConfiguration.EtsCommon.UseBatteryInverter && BatteryInverterEntryCollection.Count < 1)
            {
                HandleBatteryInverters(etsConfiguration, getErrorHandlerDelegates);
            }

            // Thrown only after both passes, so the slots that did succeed are already stored in
            // the collections when the caller receives the exception.
            if (_hardwareConfigurationSanitizer.SlotsWithConfigError.Count > 0)
            {
                throw new ComponentConfigException(_hardwareConfigurationSanitizer.SlotsWithConfigError);
            }
        }

        /// <summary>
        /// Returns the inverter, its slot index and the CO kind; every failure path returns a null
        /// inverter with index 0 and CO kind 0, so callers must test the first item.
        /// </summary>
        public Tuple<ISolarInverter?, uint, CoSolarInverter> GetSolarInverterForCo(uint co)
        {
            const uint firstCoOfSolarInverter = EtsConfiguration.SolarInverterCommunicationObjectFirst;

            // Numbers below the first solar CO belong to no slot, and letting them through would
            // make the unsigned subtraction below wrap around to a huge index.
            if (co < firstCoOfSolarInverter)
            {
                Logger.Debug($"Communication object number {co} is out of assigned range.");
                return new Tuple<ISolarInverter?, uint, CoSolarInverter>(null, 0, 0);
            }

            try
            {
                // Each solar slot gets 20 COs, starting at 300. For example, co 345 gives index 45
                // / 20 = 2. Only the stored slot keys bound the range: with 5 slots, co 400 gives index
                // 5 and is reported out of scope.
                var index = (co - firstCoOfSolarInverter) / EtsConfiguration.SolarInverterCommunicationObjectOffset;
                // A slot counts as in range when its key exists, which the constructor and
                // CreateInverters guarantee for every known slot, including unused ones.
                if (SolarInverterEntryCollection.ContainsKey(index))
                {
                    // The CO number and the slot index together give the CO kind that is logged
                    // and returned on success.
                    var coDeviceType = CoConversions.ToCoSolarInverterEnum(co, index);
                    var coDeviceTypeName = Enum.GetName(typeof(CoSolarInverter), coDeviceType);

                    var inverterEntry = SolarInverterEntryCollection[index];
                    if (inverterEntry is null)
                    {
                        Logger.Debug($"Missing entry for Communication object number {co} ({coDeviceTypeName}).");
                        return new Tuple<ISolarInverter?, uint, CoSolarInverter>(null, 0, 0);
                    }

                    // The CO must appear in the slot's active list; comparing with true makes a
                    // null list count as not active.
                    if (inverterEntry.Value.ActiveCommunicationObjectList?.Contains(co) == true)
                    {
                        Logger.Debug($"Get solar inverter for co = {co} ({coDeviceType:G}) has index = {inverterEntry.Value.Index}");
                        return new Tuple<ISolarInverter?, uint, CoSolarInverter>(inverterEntry.Value.SolarInverter, index, coDeviceType);
                    }
                    // Falls through to the empty result at the end of the method after logging.
                    Logger.Error($"Get solar inverter for co {co} ({coDeviceTypeName}) failed.");
                }
                else
                {
                    Logger.Debug($"Index is out of scope for Communication object number {co}.");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Get solar inverter for co {co} failed: {ex.Message}");
                // The exception is logged and rethrown unchanged, with its original stack trace.
                throw;
            }
            return new Tuple<ISolarInverter?, uint, CoSolarInverter>(null, 0, 0);
        }

        public Tuple<IBatteryInverter?, uint, CoBatteryInverter> GetBatteryInverterForCo(uint co)
        {
            const uint firstCoOfBatteryInverter = EtsConfiguration.BatteryInverterCommunicationObjectFirst;

            if (co < firstCoOfBatteryInverter)
            {
                Logger.Debug($"Communication object number {co} is out of assigned range.");
                return new Tuple<IBatteryInverter?, uint, CoBatteryInverter>(null, 0, 0);
            }

            try
            {
                // The slot index is computed the same way as in the solar lookup, using the
                // battery constants; it is accepted when it is below the number of stored battery
                // entries.
                var index = (co - firstCoOfBatteryInverter) / EtsConfiguration.BatteryInverterCommunicationObjectOffset;
                if (index < BatteryInverterEntryCollection.Count)
                {
                    var coDeviceType = CoConversions.ToCoBatteryInverterEnum(co, index);
                    var coDeviceTypeName = Enum.GetName(typeof(CoBatteryInverter), coDeviceType);

                    var inverterEntry = BatteryInverterEntryCollection[index];
                    if (inverterEntry is null)
                    {
                        Logger.Debug($"Missing entry for Communication object number {co} ({coDeviceTypeName}).");
                        return new Tuple<IBatteryInverter?, uint, CoBatteryInverter>(null, 0,0);
                    }

                    // As in the solar lookup, a CO outside the entry's active list, or a null
                    // list, yields the empty result.
                    if (inverterEntry.Value.ActiveCommunicationObjectList?.Contains(co) == true)
                    {
                        Logger.Debug($"Get battery inverter for co = {co} ({coDeviceType:G}) has index = {inverterEntry.Value.Index}");
                        return new Tuple<IBatteryInverter?, uint, CoBatteryInverter>(inverterEntry.Value.BatteryInverter, index, coDeviceType);
                    }
                    Logger.Error($"Get battery inverter for co {co} ({coDeviceTypeName}) failed.");
                }
                else
                {
                    Logger.Debug($"Index is out of scope for Communication object number {co}.");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Get battery inverter for co {co} failed: {ex.Message}");
                throw;
            }
            return new Tuple<IBatteryInverter?, uint, CoBatteryInverter>(null, 0, 0);
        }

        /// <summary>
        /// The number of slots processed is the length of the configured array, and each slot's
        /// work is handed to the sanitizer together with its slot number.
        /// </summary>
        private void HandleSolarInverters(EtsConfiguration etsConfiguration, InverterErrorHandlerDelegateProviderGetter getErrorHandlerDelegates)
        {
            Logger.Info("Create solar inverter");
            for (uint workingOnIndex = 0; workingOnIndex < etsConfiguration.EtsSolarInverters.Length; ++workingOnIndex)
            {
                var slotNumber = UnitValues.SlotNumber.FromIndex(workingOnIndex);
                _hardwareConfigurationSanitizer.DoActionAndHandleExceptionAsConfigurationError(
                    slotNumber,
                    HardwareComponent.Inverter,
                    () =>
                    {
                        var inverter = etsConfiguration.EtsSolarInverters[workingOnIndex];

                        // backwards compat: treat the inverter type as unknown when none is configured
                        if ((inverter.SolarInverterType & (InverterType)0xFFFF) == 0)
                        {
                            inverter.SolarInverterType = InverterType.Unknown;
                        }
                        Logger.Info($"   Slot {slotNumber}: {inverter.SolarInverterType:G}");

                        // If the sanity checks do not pass, no inverter is created, and the slot
                        // ends up as a null entry just like an unknown type.
                        var result = _hardwareConfigurationSanitizer.DoInverterSanityChecks(slotNumber, inverter);
                        ISolarInverter? solarInverter = null;

                        if (result == SanityCheckResult.Passed)
                        {
                            solarInverter = CreateSolarInverter(slotNumber, inverter, getErrorHandlerDelegates);
                        }

                        if (solarInverter != null)
                        {
                            // Shifts this slot's CO numbers into its own block; for slot index 2
                            // each enum value is moved by twice
                            // SolarInverterCommunicationObjectOffset.
                            var coNumberOffset = workingOnIndex * EtsConfiguration.SolarInverterCommunicationObjectOffset;

                            var solarInverterEntry = new SolarInverterEntry
                            {
                                Index = workingOnIndex,
                                HardwareInverterType = inverter.SolarInverterType,
                                SolarInverter = solarInverter,
                                ActiveCommunicationObjectList = GetActiveSolarInverterCo(coNumberOffset),
                                HybridBatterySlot = UnitValues.SlotNumber.FromSlotId(inverter.BatteryInverterSlot)
                            };

                            // The connection is set up before the entry is stored, so an exception
                            // here leaves this slot without any key in the collection.
                            solarInverter.InitModbusConnection(this._commManager);
                            Logger.Info("   Modbus initialized successfully");
                            // Add throws on a duplicate key; each index is added once per pass
                            // because the collection was cleared at the start of CreateInverters.
                            SolarInverterEntryCollection.Add(workingOnIndex, solarInverterEntry);

                            //check for HybridInverter and create BatteryInverter object.
                            if (inverter.BatteryInverterSlot > 0)
                            {
                                HandleHybridInverter(solarInverterEntry);
                            }
                        }
                        else
                        {
                            Logger.Info("   Slot unused");
                            // The null entry keeps the slot key present, so CO lookups for this
                            // slot report a missing entry.
                            SolarInverterEntryCollection.Add(workingOnIndex, null);
                        }

                        return;
                    }
                );
            }
        }

        /// <summary>
        /// Follows the same per-slot steps as the solar pass, using the battery type, the battery
        /// CO offset and no hybrid link.
        /// </summary>
        private void HandleBatteryInverters(EtsConfiguration etsConfiguration, InverterErrorHandlerDelegateProviderGetter getErrorHandlerDelegates)
        {
            Logger.Info("Create battery inverter");
            for (uint workingOnIndex = 0; workingOnIndex < etsConfiguration.EtsBatteryInverters.Length; ++workingOnIndex)
            {
                var slotNumber = UnitValues.SlotNumber.FromIndex(workingOnIndex);
                _hardwareConfigurationSanitizer.DoActionAndHandleExceptionAsConfigurationError(
                    slotNumber,
                    HardwareComponent.Inverter,
                    () =>
                    {
                        var inverter = etsConfiguration.EtsBatteryInverters[workingOnIndex];
                        // backwards compat: treat the inverter type as unknown when none is configured
                        if ((inverter.BatteryInverterType & (InverterType)0xFFFF) == 0)
                        {
                            inverter.BatteryInverterType = InverterType.Unknown;
                        }
                        Logger.Info($"   Slot {slotNumber}: {inverter.BatteryInverterType:G}");

                        var result = _hardwareConfigurationSanitizer.DoInverterSanityChecks(slotNumber, inverter);
                        IBatteryInverter? batteryInverter = null;

                        if (result == SanityCheckResult.Passed)
                        {
                            batteryInverter = CreateBatteryInverter(slotNumber, inverter, getErrorHandlerDelegates);
                        }

                        if (batteryInverter != null)
                        {
                            var coNumberOffset = workingOnIndex * EtsConfiguration.BatteryInverterCommunicationObjectOffset;
                            var batteryInverterEntry = new BatteryInverterEntry
                            {
                                Index = workingOnIndex,
                                HardwareInverterType = inverter.BatteryInverterType,
                                BatteryInverter = batteryInverter,
                                ActiveCommunicationObjectList = GetActiveBatteryInverterCo(coNumberOffset),
                                HybridSolarSlot = null
                            };
                            // As in the solar pass, the Modbus connection is initialized before
                            // the entry is added.
                            batteryInverter.InitModbusConnection(this._commManager);
                            Logger.Info("   Modbus initialized successfully");
                            BatteryInverterEntryCollection.Add(workingOnIndex, batteryInverterEntry);
                        }
                        else
                        {
                            // The key check keeps Add from throwing when an entry already exists
                            // for this index.
                            if (!BatteryInverterEntryCollection.ContainsKey(workingOnIndex))
                            {
                                Logger.Info("   Slot unused");
                                BatteryInverterEntryCollection.Add(workingOnIndex, null);
                            }
                        }

                        return;
                    }
                );
            }
        }

        /// <summary>
        /// Registers a battery entry that reuses the solar inverter object, so COs in the battery
        /// range for that slot resolve to the hybrid device.
        /// </summary>
        private void HandleHybridInverter(SolarInverterEntry solarInverter)
        {
            // Returns when the configured slot id gives no slot number.
            if (solarInverter.HybridBatterySlot == null) return;

            // The battery CO offset and the battery slot index are used, so the active list holds
            // numbers from the battery CO range, not the solar one.
            var coNumberOffset = solarInverter.HybridBatterySlot.Value.ToIndex * EtsConfiguration.BatteryInverterCommunicationObjectOffset;
            var batteryInverterEntry = new BatteryInverterEntry
            {
                Index = solarInverter.HybridBatterySlot.Value.ToIndex,
                HardwareInverterType = solarInverter.HardwareInverterType,
                BatteryInverter = solarInverter.SolarInverter as IBatteryInverter,
                ActiveCommunicationObjectList = GetActiveBatteryInverterCo(coNumberOffset),
                HybridSolarSlot = UnitValues.SlotNumber.FromIndex(solarInverter.Index)
            };
            // Only battery slot index 0 is registered; a second solar slot naming the same battery
            // slot would make Add throw inside that solar slot's sanitizer action.
            if (batteryInverterEntry.Index < 1)
            {
                Logger.Info($"Add battery inverter at slot {batteryInverterEntry.Index + 1} for solar inverter {batteryInverterEntry.HybridSolarSlot}");
                BatteryInverterEntryCollection.Add(batteryInverterEntry.Index, batteryInverterEntry);
            }
        }

        /// <summary>
        /// Maps each known inverter type to a manufacturer and model name and an extra vendor
        /// SunSpec description; an Unknown type yields null, and a type not listed throws.
        /// </summary>
        private ISolarInverter? CreateSolarInverter(
            SlotNumber slot,
            EtsSolarInverter etsInverter,
            InverterErrorHandlerDelegateProviderGetter getErrorHandlerDelegates)
        {
            // One instance is shared by every inverter built in this call.
            var initSunSpecData = new HardwareInverter.InverterInitSunSpecData
            {
                SunSpecStartRegister = 40000
            };

            // The Modbus client id is cast through int to build the individual address used by the
            // inverter.
            HardwareInverter.InverterInitData CreateInverterInitData(string name, string model)
            {
                return new HardwareInverter.InverterInitData
                {
                    Manufacturer = name,
                    InverterModelName = model,
                    Slot = slot,
                    IpEndpoint = etsInverter.InverterModbusIpEndPoint,
                    ClientId = (ModbusIndividualAddress)(int)etsInverter.ModbusClientId,
                };
            }

            // The battery slot setting picks the class: zero gives a plain solar inverter, any
            // other value gives a hybrid one. Only the first element of the extra array is passed
            // on, so an empty array passes null.
            ISolarInverter CreateSunSpecInstance(HardwareInverter.InverterInitData initData, ISunSpec[] additionalExtendedSunSpecsDataConfigExtraInitValuesWithCustomAddresses)
            {
                // The error-handler getter receives the solar slot and no battery slot here, and
                // the solar slot with slot id 1 for the hybrid case below.
                if (etsInverter.BatteryInverterSlot == 0)
                {
                    return new HardwareInverter.SolarInverterSunSpec(
                        initData,
                        initSunSpecData,
                        getErrorHandlerDelegates.Invoke(initData.Slot, null),
                        additionalExtendedSunSpecsDataConfigExtraInitValuesWithCustomAddresses.FirstOrDefault()
                        );
                }
                return new HardwareInverter.HybridInverterSunSpec(
                    initData,
                    initSunSpecData,
                    getErrorHandlerDelegates.Invoke(initData.Slot, UnitValues.SlotNumber.FromSlotId(1)),
                    additionalExtendedSunSpecsDataConfigExtraInitValuesWithCustomAddresses.FirstOrDefault()
                    );
            }

            // Same choice between plain and hybrid inverter as CreateSunSpecInstance, but using
            // the SMA-specific inverter classes.
            ISolarInverter CreateSunSpecInstanceSma(HardwareInverter.InverterInitData initData, ISunSpec[] additionalExtendedSunSpecsDataConfigExtraInitValuesWithCustomAddresses)
            {
                if (etsInverter.BatteryInverterSlot == 0)
                {
                    return new HardwareInverter.SolarInverterSunSpecSma(
                        initData,
                        initSunSpecData,
                        getErrorHandlerDelegates.Invoke(initData.Slot, null),
                        additionalExtendedSunSpecsDataConfigExtraInitValuesWithCustomAddresses.FirstOrDefault()
                        );
                }
                return new HardwareInverter.HybridInverterSunSpecSma(
                    initData,
                    initSunSpecData,
                    getErrorHandlerDelegates.Invoke(initData.Slot, UnitValues.SlotNumber.FromSlotId(1)),
                    additionalExtendedSunSpecsDataConfigExtraInitValuesWithCustomAddresses.FirstOrDefault()
                    );
            }

            // A type that none of these cases handle falls through to the exception after the
            // switch, which is raised inside the sanitizer action of the calling slot.
            switch (etsInverter.SolarInverterType)
            {
                case InverterType.Unknown:
                    return null;

                // Fronius

                case InverterType.Fronius_PrimoGEN24_SunSpec:
                    return CreateSunSpecInstance(CreateInverterInitData("Fronius", "Primo GEN24"),
                        new []
                        {
                            new HardwareInverter.SunSpec.FroniusSunSpec((ModbusIndividualAddress)(int)etsInverter.ModbusClientId)
                        });

                case InverterType.Fronius_PrimoGEN24Plus_SunSpec:
                    return CreateSunSpecInstance(CreateInverterInitData("Fronius", "Primo GEN24 Plus"),
                        new []
                        {
                            new HardwareInverter.SunSpec.FroniusSunSpec((ModbusIndividualAddress)(int)etsInverter.ModbusClientId)
                        });

                case InverterType.Fronius_SymoGEN24_SunSpec:
                    return CreateSunSpecInstance(CreateInverterInitData("Fronius", "Symo GEN24"),
                        new []
                        {
                            new HardwareInverter.SunSpec.FroniusSunSpec((ModbusIndividualAddress)(int)etsInverter.ModbusClientId)
                        });

                case InverterType.Fronius_SymoGEN24Plus_SunSpec:
                    return CreateSunSpecInstance(CreateInverterInitData("Fronius", "Symo GEN24 Plus"),
                        new[]
                        {
                            new HardwareInverter.SunSpec.FroniusSunSpec((ModbusIndividualAddress)(int)etsInverter.ModbusClientId)
                        });

                case InverterType.Fronius_Primo_SunSpec:
                    return CreateSunSpecInstance(CreateInverterInitData("Fronius", "Primo"),
                        new[]
                        {
                            new HardwareInverter.SunSpec.FroniusSunSpec((ModbusIndividualAddress)(int)etsInverter.ModbusClientId)
                        });


                case InverterType.Fronius_Symo_SunSpec:
                    return CreateSunSpecInstance(CreateInverterInitData("Fronius", "Symo"),
                        new[]
                        {
                            new HardwareInverter.SunSpec.FroniusSunSpec((ModbusIndividualAddress)(int)etsInverter.ModbusClientId)
                        });

                // Kostal

                case InverterType.Kostal_PlenticorePlusG2_SunSpec:
                    // No vendor SunSpec description is supplied for these models, so the inverter
                    // receives null as its extra SunSpec argument.
                    return CreateSunSpecInstance(CreateInverterInitData("Kostal", "Plenticore Plus G2"),
                        Array.Empty<ISunSpec>()
                        );

                case InverterType.Kostal_PikoMpPlus_SunSpec:
                    return CreateSunSpecInstance(CreateInverterInitData("Kostal", "Piko MP Plus"),
                        Array.Empty<ISunSpec>()
                        );

                case InverterType.Kostal_Piko12_20_SunSpec:
                    return CreateSunSpecInstance(CreateInverterInitData("Kostal", "Piko 12-20"),
                        Array.Empty<ISunSpec>()
                        );

                // SMA
                case InverterType.Sma_SunnyBoy_SunSpec:
                    // The SMA models go through CreateSunSpecInstanceSma and get an SmaSunSpec
                    // description built with the slot's client id.
                    return CreateSunSpecInstanceSma(CreateInverterInitData("SMA", "Sunny Boy"),
                        new[]
                        {
                            new HardwareInverter.SunSpec.SmaSunSpec((ModbusIndividualAddress)(int)etsInverter.ModbusClientId)
                        });

                case InverterType.Sma_SunnyBoySmartEnergy_SunSpec:
                    return CreateSunSpecInstanceSma(CreateInverterInitData("SMA", "Sunny Boy Smart Energy"),
                        new[]
                        {
                            new HardwareInverter.SunSpec.SmaSunSpec((ModbusIndividualAddress)(int)etsInverter.ModbusClientId)
                        });

                case InverterType.Sma_SunnyTripower_SunSpec:
                    return CreateSunSpecInstanceSma(CreateInverterInitData("SMA", "Sunny Tripower"),
                        new[]
                        {
                            new HardwareInverter.SunSpec.SmaSunSpec((ModbusIndividualAddress)(int)etsInverter.ModbusClientId)
                        });

                case InverterType.Sma_SunnyTripowerSmartEnergy_SunSpec:
                    return CreateSunSpecInstanceSma(CreateInverterInitData("SMA", "Sunny Tripower Smart Energy"),
                        new[]
                        {
                            new HardwareInverter.SunSpec.SmaSunSpec((ModbusIndividualAddress)(int)etsInverter.ModbusClientId)
                        });

                // Solar Edge
                case InverterType.SolarEdge_SExxxxH_SunSpec:
                    // SolarEdge models use the common SunSpec classes with a SolarEdgeSunSpec
                    // description built with the slot's client id.
                    return CreateSunSpecInstance(CreateInverterInitData("SolarEdge", "SExxxxH"),
                        new[]
                        {
                            new HardwareInverter.SunSpec.SolarEdgeSunSpec((ModbusIndividualAddress)(int)etsInverter.ModbusClientId)
                        });

                case InverterType.SolarEdge_SExxxxK_SunSpec:
                    return CreateSunSpecInstance(CreateInverterInitData("SolarEdge", "SExxxxK"),
                        new[]
                        {
                            new HardwareInverter.SunSpec.SolarEdgeSunSpec((ModbusIndividualAddress)(int)etsInverter.ModbusClientId)
                        });
            }

            // this can actually never occur because we are doing an exhaustive switch statement over all known enum cases
            // but the compiler doesn't get this...
            throw new ArgumentOutOfRangeException();
        }

        private IBatteryInverter? CreateBatteryInverter(SlotNumber slot, EtsBatteryInverter etsInverter, InverterErrorHandlerDelegateProviderGetter getErrorHandlerDelegates)
        {
            getErrorHandlerDelegates.Invoke(null, slot);
            return null;
        }

        /// <summary>
        /// Every CoSolarInverter value is checked, in Enum.GetValues order. A CO is taken when it
        /// is in WebPageSolarCOs, which short-circuits the predicate, or when the predicate accepts
        /// its shifted number.
        /// </summary>
        private List<uint> GetActiveSolarInverterCo(UInt32 coNumberOffset)
        {
            var activeCommunicationObjectList = new List<uint>();
            foreach (CoSolarInverter coId in Enum.GetValues(typeof(CoSolarInverter)))
            {
                // check if the co should be forced as supported over webpage
                if (WebPageSolarCOs.Contains(coId) 
                    || _isCoActivePredicate((uint)coId + coNumberOffset))
                {
                    // Stores the absolute number, the enum value plus this slot's offset, which is
                    // the numbering GetSolarInverterForCo compares incoming COs against.
                    activeCommunicationObjectList.Add((uint)coId + coNumberOffset);
                    Logger.Debug($"     active CO found: {(uint)coId + coNumberOffset} ({coId:G})");
                }
            }
            return activeCommunicationObjectList;
        }

        /// <summary>
        /// Battery counterpart of GetActiveSolarInverterCo: CoBatteryInverter values are checked
        /// against WebPageBatteryCOs and the predicate, and the stored numbers are shifted by the
        /// slot's battery offset.
        /// </summary>
        private List<uint> GetActiveBatteryInverterCo(UInt32 coNumberOffset)
        {
            var activeCommunicationObjectList = new List<uint>();
            foreach (CoBatteryInverter coId in Enum.GetValues(typeof(CoBatteryInverter)))
            {
                // check if the co should be forced as supported over webpage
                if (WebPageBatteryCOs.Contains(coId)
                    || _isCoActivePredicate((uint)coId + coNumberOffset))
                {
                    activeCommunicationObjectList.Add((uint)coId + coNumberOffset);
                    Logger.Debug($"     active CO found: {(uint)coId + coNumberOffset} ({coId:G})");
                }
            }
            return activeCommunicationObjectList;
        }
    }
}
