/*
 * Builds and holds the per-slot charge point objects from the loaded configuration and maps
 * communication object (CO) numbers back to the slot that serves them. CreateChargePoints disposes
 * any earlier set and then, for each configured slot, runs sanity checks. It builds an optional
 * external electric meter from its register and connection settings and a device-specific charge
 * point chosen by type, wraps it for grid interruption, and stores it with the CO numbers it
 * answers to. GetChargePointForCo later divides a CO number by the per-slot offset to find that
 * entry. Both methods lock the same dictionary, and Dispose releases the charge points and the
 * shared Modbus manager.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using FentaTo.DataTypes.Enums;
using FentaTo.ETSConfiguration;
using FentaTo.ETSConfiguration.Extensions;
using FentaTo.Exceptions;
using ErrorHandler.Interfaces;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using HardwareComponents.ChargePoints.Implementations;
using HardwareComponents.ElectricMeters;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared;
using HardwareComponentsShared.Decoders;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Interfaces.Decoders;
using log4net;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;
using Schedulers;
using Timers;
using UnitValues;
using ChargePoint = HardwareComponents.ChargePoints.ChargePoint;
using PhaseRotation = HardwareComponentsShared.DataTypes.PhaseRotation;

namespace FentaTo;

public sealed class ChargePointManager : IChargePointManager
{
  private static readonly ILog Logger = LogManager.GetLogger(typeof(ChargePointManager).FullName!);

  /// <summary>
  /// Maps slot index to its entry; a null value marks a slot that exists but has no charge point,
  /// and GetChargePointForCo treats it as a miss.
  /// </summary>
  public Dictionary<uint, ChargePointEntry?> ChargePointEntryCollection { get; } = new();

  /// <summary>
  /// Every CO in this list is reported as active for every slot by GetActiveChargePointCo, even
  /// when the active-CO predicate rejects it, so these values can always be resolved through
  /// GetChargePointForCo.
  /// </summary>
  public static readonly List<CoChargePoint> WebPageCOs = new()
  {
    CoChargePoint.CoStatusChargePointSerialNumber,
    CoChargePoint.CoStatusErrorActive, 
    CoChargePoint.CoStatusLastErrorMessage,
    CoChargePoint.CoStatusErrorMessage1,
    CoChargePoint.CoStatusErrorMessage2,
    CoChargePoint.CoStatusErrorMessage3,
    CoChargePoint.CoStatusErrorMessage4,
    CoChargePoint.CoStatusChargePointState, 
    CoChargePoint.CoStatusChargePointFirmwareVersion, 
    CoChargePoint.CoStatusPriority
  };

  #region private member
  /// <summary>
  /// Set at the end of Dispose so that a second call returns at once instead of disposing the
  /// Modbus manager and charge points again.
  /// </summary>
  private bool _isDisposed;

  /// <summary>
  /// Receives an absolute CO number, meaning the enum value plus the slot offset, and decides
  /// whether a slot's CO is included in its active list.
  /// </summary>
  private readonly Func<uint, bool> _isCoActivePredicate;

  /// <summary>
  /// Shared by all charge points through InitModbusConnection and disposed by this class in
  /// Dispose, so it must not be disposed elsewhere while the manager is in use.
  /// </summary>
  private readonly IModbusCommunicationManager _commManager;

  /// <summary>
  /// Runs the per-slot sanity checks, wraps each slot's creation step, and fills
  /// SlotsWithConfigError, which CreateChargePoints reads once every slot has been processed.
  /// </summary>
  private readonly HardwareConfigurationSanitizer _hardwareConfigurationSanitizer;

  /// every charge point module does his own init and creates it's own
  /// multi point instances. To avoid multiple multi point instances with the same IP address, all multi point
  /// instances are stored in this list and checked before a new instance is created in GetMultiPointInstance().
  private readonly List<IMultiChargePoint> _multiChargePointStore = new();
  #endregion

  /// <summary>
  /// The sanitizer is optional; without one, a default is built around this class's logger.
  /// </summary>
  public ChargePointManager(Func<uint, bool> isCoActivePredicate, 
    IModbusCommunicationManager commManager, 
    HardwareConfigurationSanitizer? hardwareConfigurationSanitizer = null)
  {
    _isCoActivePredicate = isCoActivePredicate;
    _commManager = commManager;
    _hardwareConfigurationSanitizer = hardwareConfigurationSanitizer
                                      ?? new HardwareConfigurationSanitizer(Logger);

    // Pre-fills every slot with a null entry, so a lookup made before CreateChargePoints finds a
    // missing charge point rather than a missing key.
    for (uint i = 0; i < IDeviceConfigService.CountOfChargePoints; i++)
    {
      ChargePointEntryCollection[i] = null;
    }
  }

  /// <summary>
  /// Runs once: it disposes each non-null charge point, then the Modbus manager, then empties the
  /// dictionary.
  /// </summary>
  public void Dispose()
  {
    if (_isDisposed)
    {
      return;
    }

    // Dispose charge points.
    foreach (var chargePointProperties in ChargePointEntryCollection)
    {
      if (chargePointProperties.Value == null)
      {
        continue;
      }

      // The entry type is a nullable value, so the first Value unwraps the dictionary value and
      // the second unwraps the entry itself.
      chargePointProperties.Value.Value.ChargePoint.Dispose();
    }

    _commManager.Dispose();

    ChargePointEntryCollection.Clear();

    _isDisposed = true;
  }

  /// <summary>
  /// Runs every slot's creation inside the sanitizer wrapper under the dictionary lock, then throws
  /// a ComponentConfigException after the lock is released if any slot has recorded a configuration
  /// error. Slots that passed keep their entries even in that case.
  /// </summary>
  public void CreateChargePoints(EtsConfiguration etsConfiguration,
                                 ErrorHandlerDelegateProviderGetter getErrorHandlerDelegates,
                                 ExternalElectricMeterDelegateProviderGetter getExternalElectricMeterDelegates)
  {
    Logger.Info("Create charge points");

    lock (ChargePointEntryCollection)
    {
      // Old charge points are disposed before the dictionary is emptied, so recreating the set
      // does not leave the previous devices running.
      foreach (var existingEntry in ChargePointEntryCollection.Values)
      {
        existingEntry?.ChargePoint.Dispose();
      }
      ChargePointEntryCollection.Clear();
      // Emptying the multi-point store as well means endpoints from the previous configuration are
      // not reused by GetMultiPointInstance.
      _multiChargePointStore.Clear();

      for (uint chargePointIndex = 0; chargePointIndex < etsConfiguration.EtsChargePoints.Length; chargePointIndex++)
      {
        // Local copy so that each lambda captures this iteration's index rather than the single
        // loop variable that the for statement shares across iterations.
        var workingOnIndex = chargePointIndex;
        SlotNumber slotNumber = SlotNumber.FromIndex(workingOnIndex);

        _hardwareConfigurationSanitizer.DoActionAndHandleExceptionAsConfigurationError(
          slotNumber, HardwareComponent.ChargePoint, () =>
          {
            IElectricMeter? electricMeter;
            EtsChargePoint chargePointConfig = etsConfiguration.EtsChargePoints[workingOnIndex];
            // some check from older versions
            if ((chargePointConfig.ChargePointType & (ChargePointType)0xFFFF) == 0)
            {
              // A type with none of the masked bits set is reset to Unknown; CreateChargePoint
              // returns null for it and the slot is logged as unused.
              chargePointConfig.ChargePointType = ChargePointType.Unknown;
            }

            Logger.Info($"   Slot {slotNumber}: {chargePointConfig.ChargePointType:G}");

            SanityCheckResult saneCheckCpResult =
              _hardwareConfigurationSanitizer.DoChargePointSanityChecks(slotNumber, chargePointConfig);

            IGridInterruptableChargePoint? chargePoint = null;
            // When the sanity check does not pass, chargePoint stays null and the slot falls
            // through to the unused branch below.
            if (saneCheckCpResult == SanityCheckResult.Passed)
            {
              // Reset for each slot because the nested lambda assigns this captured variable; a
              // meter from an earlier slot must not carry over.
              electricMeter = null;
              if (chargePointConfig.ExternalElectricMeter != null)
              {
                _hardwareConfigurationSanitizer.DoActionAndHandleExceptionAsConfigurationError(
                  slotNumber, HardwareComponent.ExternalElectricMeter, () =>
                  {
                    Logger.Info($"   Slot {slotNumber}: ExternalElectricMeter configured");
                    SanityCheckResult saneCheckEEmResult =
                      _hardwareConfigurationSanitizer.DoExternalElectricMeterSanityChecks(slotNumber,
                        chargePointConfig.ExternalElectricMeter.Value);
                    // If the meter check does not pass, electricMeter stays null and the charge
                    // point below is still created, only without an external meter.
                    if (saneCheckEEmResult == SanityCheckResult.Passed)
                    {
                      electricMeter = CreateElectricMeter(slotNumber, chargePointConfig.ExternalElectricMeter.Value);
                    }
                  });
              }

              // The error and meter delegate providers are asked for this slot's delegates at the
              // moment the charge point is created.
              var cp = CreateChargePoint(slotNumber, chargePointConfig, electricMeter,
                                         getErrorHandlerDelegates(slotNumber), getExternalElectricMeterDelegates(slotNumber));

              if (cp != null)
              {
                // The wrapper receives the grid interruption setting and whether load management
                // is enabled; a null result from CreateChargePoint (the Unknown type) leaves the
                // slot unused.
                chargePoint = new GridInterruptableChargePoint(cp,
                  etsConfiguration.EtsCommon.GridInterruption, 
                  etsConfiguration.EtsLoadManagement.IsEnabled);
              }
            }

            if (chargePoint != null)
            {
              // Slot index times the per-slot offset is the base added to every CO enum value.
              // With an offset of 100, slot 2 has base 200.
              uint coNumberOffset = workingOnIndex * EtsConfiguration.ChargePointCommunicationObjectOffset;

              ChargePointEntry chargePointEntry = new()
              {
                Index = workingOnIndex,
                ChargePointType = chargePointConfig.ChargePointType,
                ChargePoint = chargePoint,
                ActiveCommunicationObjectList = GetActiveChargePointCo(coNumberOffset)
              };

              // The Modbus connection is set up before the entry is added. If this call throws,
              // the slot gets no key at all, rather than a null entry.
              chargePoint.InitModbusConnection(_commManager);
              Logger.Info("   Modbus initialized successfully");
              
              ChargePointEntryCollection.Add(workingOnIndex, chargePointEntry);
            }
            else
            {
              Logger.Info("   Slot unused");
              // An explicit null keeps a key for the slot, so GetChargePointForCo logs it as a
              // missing entry.
              ChargePointEntryCollection.Add(workingOnIndex, null);
            }
          });
      }
    }

    if (_hardwareConfigurationSanitizer.SlotsWithConfigError.Count > 0)
    {
      throw new ComponentConfigException(_hardwareConfigurationSanitizer.SlotsWithConfigError);
    }
  }

  /// <summary>
  /// Returns the wrapped charge point, its slot index and the CO as an enum for a CO number. On any
  /// miss it returns a null charge point with index 0 and enum value 0, so callers must test the
  /// first item rather than the index. Exceptions are logged and rethrown.
  /// </summary>
  public Tuple<IGridInterruptableChargePoint?, uint, CoChargePoint> GetChargePointForCo(uint co)
  {
    // Values below one offset are rejected first; otherwise co / offset would be 0 and subtracting
    // 1 would wrap the unsigned index to its maximum.
    if (co < EtsConfiguration.ChargePointCommunicationObjectOffset)
    {
      Logger.Debug($"Communication object number {co} is out of assigned range.");
      return new Tuple<IGridInterruptableChargePoint?, uint, CoChargePoint>(null, 0, 0);
    }

    try
    {
      lock (ChargePointEntryCollection)
      {
        // number of co's per charge point
        uint index = co / EtsConfiguration.ChargePointCommunicationObjectOffset - 1;
        // With an offset of 100, CO 250 gives 250 / 100 - 1 = 1. This matches
        // GetActiveChargePointCo's numbering only if the CoChargePoint values lie from one offset
        // up to just under two.
        if (index < ChargePointEntryCollection.Count)
        {
          // The conversion receives the slot index so it can turn the absolute CO number back into
          // the enum value.
          CoChargePoint coChargePoint = CoConversions.ToCoChargePointEnum(co, index);
          string? coChargePointName = Enum.GetName(typeof(CoChargePoint), coChargePoint);

          // TryGetValue leaves the entry null both for a slot with no key and for a slot stored as
          // null, so both end in the first branch.
          ChargePointEntryCollection.TryGetValue(index, out var chargePointEntry);
          if (chargePointEntry == null)
          {
            Logger.Debug($"Missing entry for Communication object number {co} ({coChargePointName}).");
          }
          else if(chargePointEntry?.ActiveCommunicationObjectList?.Contains(co) == true)
          {
            Logger.Debug($"Get charge point for co = {co} ({coChargePoint:G}) " +
                         $"has index = {chargePointEntry?.Index}");

            // Only COs in the slot's active list resolve; an inactive CO that is in range is
            // logged as an error below and the empty tuple is returned.
            return new Tuple<IGridInterruptableChargePoint?, uint, CoChargePoint>(
              chargePointEntry?.ChargePoint, index, coChargePoint);
          }
          else
          {
            Logger.Error($"Get charge point for co {co} ({coChargePointName}) failed.");
          }
        }
        else
        {
          Logger.Debug($"Index is out of scope for Communication object number {co}.");
        }
      }
    }
    catch (Exception e)
    {
      Logger.Error($"Get charge point for co {co} failed: {e.Message}");
      throw;
    }

    return new Tuple<IGridInterruptableChargePoint?, uint, CoChargePoint>(null, 0, 0);
  }

  /// <summary>
  /// Turns one slot's configuration into a device-specific charge point by type, returning null for
  /// Unknown and throwing ArgumentOutOfRangeException for any type without a case. Most types get a
  /// new ChargePoint around their device class. The types in the multi-point case share one
  /// instance per IP endpoint through GetMultiPointInstance.
  /// </summary>
  private IChargePoint? CreateChargePoint(SlotNumber slot, EtsChargePoint etsCp, 
                                        IElectricMeter? electricMeter, 
                                        IChargePointCoreErrorDelegate errorCallbackDelegates, 
                                        IExternalElectricMeterErrorDelegate externalElectricMeterErrorDelegate)
  {
    // Completion monitoring is only created when the configured time is above zero. Its threshold
    // is in milliamperes and its window in minutes, for example 10 minutes becomes a 10-minute
    // TimeSpan.
    ChargingCompletedMonitoring? chargingCompletedMonitoring = etsCp.ChargingCompletedTimeMinutes > 0
      ? new ChargingCompletedMonitoring((CurrentValue)new MilliAmpere(etsCp.ChargingCompletedThresholdMilliAmpere),
                                        TimeSpan.FromMinutes(etsCp.ChargingCompletedTimeMinutes), slot.Slot)
      : null;

    // The configured minimum and maximum are converted to double amperes to form the current
    // limits passed to every device class.
    CurrentLimits currentLimits = new ((CurrentValue)new Ampere(Convert.ToDouble(etsCp.LoadCurrentMinAmpere)),
                                       (CurrentValue)new Ampere(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere)));

    // Any rotation value other than the three listed falls back to the same mapping as L1L2L3.
    var phaseRotation = etsCp.PhaseRotation switch
    {
      EtsChargePoint.ChargePointPhaseRotation.L1L2L3 => PhaseRotation.HouseL1AndChargerL1,
      EtsChargePoint.ChargePointPhaseRotation.L2L3L1 => PhaseRotation.HouseL2AndChargerL1,
      EtsChargePoint.ChargePointPhaseRotation.L3L1L2 => PhaseRotation.HouseL3AndChargerL1,
      _ => PhaseRotation.HouseL1AndChargerL1
    };

    // EndPoint and TempLimits are not set here; the cases below add them only for the types that
    // use them, so other types keep the defaults.
    var chargePointParameters = new ChargePointParameters
    {
      Slot = slot,
      ClientId = etsCp.ModbusClientId,
      CurrentLimits = currentLimits,
      ErrorCallbacks = errorCallbackDelegates,
      PhaseSwitchingPossible = etsCp.IsPhaseSwitchingPossible,
      PhaseSwitchDelay = etsCp.PhaseSwitchingDelay
    };

    switch (etsCp.ChargePointType)
    {
      // Unknown yields no charge point, and CreateChargePoints records the slot as unused.
      case ChargePointType.Unknown:
        return null;

      case ChargePointType.abbEvLunicProS_V3_10_16:
      case ChargePointType.abbEvLunicProM_V1_11:
        // ABB has own endianness setting in device config web page
        chargePointParameters.EndPoint = etsCp.ChargePointModbusIpEndPoint;
        // The last constructor argument is the external meter error delegate. Most cases pass
        // null, and only the two cases that hand on the delegate give it to ChargePoint.
        return new ChargePoint(new ChargePointABB(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);

      case ChargePointType.abbTerraAc:
        return new ChargePoint(new ChargePointAbbTerraAc(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);

      case ChargePointType.ablEMH1_1W2201:
      case ChargePointType.ablEMH1_1W1121:
      case ChargePointType.ablEMH1_1W2221:
      case ChargePointType.ablEMH1_basic_1W2208:
        return new ChargePoint(new ChargePointABL(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);

      case ChargePointType.ebeeAll_V5_12:
        // Big Endian is fixed in class ChargePointEbee
        chargePointParameters.EndPoint = etsCp.ChargePointModbusIpEndPoint;
        return new ChargePoint(new ChargePointEbee(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);
      
      case ChargePointType.kebaKeContactP30CSeries_V3_10_16:
      case ChargePointType.kebaKeContactP30XSeries_V1_11:
        // Big Endian is fixed in class ChargePointKeba
        chargePointParameters.EndPoint = etsCp.ChargePointModbusIpEndPoint;
        return new ChargePoint(new ChargePointKeba(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);
      
      case ChargePointType.mennekesAmtronXtra:
      case ChargePointType.mennekesAmtronPremium:
      {
        // The configured warning temperature becomes the upper limit and one degree less the lower
        // one, so a warning of 60 °C gives limits of 59 °C and 60 °C.
        TemperatureValue tempWarning = new DegCelsius(Convert.ToDouble(etsCp.TemperatureWarning));
        // Big Endian is fixed in class ChargePointMennekesAmtronBase
        chargePointParameters.EndPoint = etsCp.ChargePointModbusIpEndPoint;
        chargePointParameters.TempLimits
          = new TemperatureWarningLimits(tempWarning - 1, tempWarning);

        return new ChargePoint(new ChargePointMennekes_XtraPremium(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);
      }
      
#pragma warning disable CA1416 // This call site is reachable on: 'windows'
      case ChargePointType.mennekesAmtronProfessional_V_5_12:
      case ChargePointType.mennekesAmedioProfessional_V_5_12:
      case ChargePointType.mennekesAmtronChargeControl11:
      case ChargePointType.mennekesAmtronChargeControl11C2:
        chargePointParameters.EndPoint = etsCp.ChargePointModbusIpEndPoint;
        return new ChargePoint(new ChargePointMennekes_Professional(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);
      
      case ChargePointType.mennekesAmtronCompact:
      {
        return new ChargePoint(new ChargePointMennekesAmtronCompact(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);
      }
      
      case ChargePointType.mennekesAmtron4You300:
      {
        return new ChargePoint(new ChargePointMennekesAmtron4You300(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);
      }

      case ChargePointType.stoehrBaseLineRTU:
      case ChargePointType.stoehrDesignLineRTU:
      case ChargePointType.stoehrDesignTowerRTU:
        // This case and the other case that hands on externalElectricMeterErrorDelegate are the
        // only ones whose ChargePoint gets the meter error delegate.
        return new ChargePoint(new ChargePointStoehr(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, externalElectricMeterErrorDelegate);
      default:
        // The position of default among the cases does not matter in C#; it is only taken for a
        // type no case lists.
        throw new ArgumentOutOfRangeException();

#pragma warning restore CA1416 // This call site is reachable on: 'windows'
      
      case ChargePointType.heidelbergEnergyControl:
      {
        TemperatureValue tempWarning = new DegCelsius(Convert.ToDouble(etsCp.TemperatureWarning));
        chargePointParameters.TempLimits
          = new TemperatureWarningLimits(tempWarning - 1, tempWarning);

        return new ChargePoint(new ChargePointHeidelbergEnergyControl(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);
      }

      case ChargePointType.heidelbergConnectHome:
      {
        TemperatureValue tempWarning = new DegCelsius(Convert.ToDouble(etsCp.TemperatureWarning));
        chargePointParameters.EndPoint = etsCp.ChargePointModbusIpEndPoint;
        chargePointParameters.TempLimits
          = new TemperatureWarningLimits(tempWarning - 1, tempWarning);

        return new ChargePoint(new ChargePointHeidelbergConnectHome(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);
      }

      case ChargePointType.alfenEveSingleSLine:
      case ChargePointType.alfenEveSingleProLine:
      case ChargePointType.alfenEveDoubleProLine:
      {
        TemperatureValue tempWarning = new DegCelsius(Convert.ToDouble(etsCp.TemperatureWarning));
        chargePointParameters.TempLimits
          = new TemperatureWarningLimits(tempWarning - 1, tempWarning);

        // Slots with the same IP endpoint share one multi-point object, and each slot gets its own
        // charge point from CreateInstance with its own parameters, rotation, meter and
        // monitoring.
        return GetMultiPointInstance(etsCp.ChargePointModbusIpEndPoint,
          ip => new MultiChargePointAlfen(ip))
          .CreateInstance(chargePointParameters, phaseRotation, electricMeter, chargingCompletedMonitoring);
      }

      case ChargePointType.eweGoWallboxSmartLight:
      case ChargePointType.eweGoWallboxSmart:
        // see DIN SPEC 70121/Informativer Anhang B/V2G-DC-743 : Requirement no. 14
        // see https://docs.ubitricity.com/hardware/modbus/evse-modbus-protocol-specification.pdf
        chargePointParameters.EndPoint = etsCp.ChargePointModbusIpEndPoint;
        return new ChargePoint(new ChargePointEweGoSmart(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);

      case ChargePointType.schneiderEvLinkWallboxG4Smart:
        // see DIN SPEC 70121/Informativer Anhang B/V2G-DC-743 : Requirement no. 14,
        // see Schneider Electric_Modbus_Map_TCP_Protocol_EVlink_V0.1_20200423.xlsx
        chargePointParameters.EndPoint = etsCp.ChargePointModbusIpEndPoint;
        return new ChargePoint(new ChargePointSchneiderEvLink(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);

      case ChargePointType.schrackIChargeCionHome:
      case ChargePointType.schrackIChargeCionSemipublic:
        // see DIN SPEC 70121/Informativer Anhang B/V2G-DC-743 : Requirement no. 14
        return new ChargePoint(new ChargePointSchrackIChargeCion(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, externalElectricMeterErrorDelegate);
      
      case ChargePointType.schrackIChargeCionPro:
        chargePointParameters.EndPoint = etsCp.ChargePointModbusIpEndPoint;
        return new ChargePoint(new ChargePointSchrackIChargeCionPro(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);
      
      case ChargePointType.gozalveLorrGemini:
      case ChargePointType.gozalveLorrGeminiFlex:
      case ChargePointType.gozalveLorrHomeFix:
      case ChargePointType.gozalveLorrHomePlus:
        // See user manual „V4-Upgrade für go-zalveLorr Gemini 1.0 (RS485)“
        chargePointParameters.EndPoint = etsCp.ChargePointModbusIpEndPoint;
        // For these types, the Modbus client id from the configuration is replaced with 1.
        chargePointParameters.ClientId = (ModbusIndividualAddress)1;
        return new ChargePoint(new ChargePointGozalveLorrGeminiFlex(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);

      case ChargePointType.waltherWerkeSmartEvoUno:
      case ChargePointType.waltherWerkeSmartEvoUnoConnect:
        // Requirements see SMART-EVO Modbus_2021-10-12.xlsx
        // see also 1000-0017-OI-Rev-B-1129-WI_weCloud
        chargePointParameters.EndPoint = etsCp.ChargePointModbusIpEndPoint;
        return new ChargePoint(new ChargePointWaltherWerke_SmartEvo(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);
      
      case ChargePointType.spelsbergWallboxSmartPro:
        chargePointParameters.EndPoint = etsCp.ChargePointModbusIpEndPoint;
        return new ChargePoint(new ChargePointSpelsbergWallboxSmartPro(chargePointParameters),
          electricMeter, phaseRotation, chargingCompletedMonitoring, null);
    }
  }

  /// <summary>
  /// Combines the current, power, energy and error register settings, each possibly null, with a
  /// TCP or serial access provider into one generic meter for the slot. An unsupported decoder or
  /// connection type throws from the helpers.
  /// </summary>
  private static IElectricMeter CreateElectricMeter(SlotNumber slot, EtsChargePoint.ExternalElectricMeterConfig etsEEM)
  {
    // current registers (or none for power only configurations)
    var currentRegisterConfig = GetCurrentConfigFromEtsConfig(etsEEM);

    // power registers (or none for current only configurations)
    var powerRegisterConfig = GetPowerConfigFromEtsConfig(etsEEM);

    // energy registers (or none if not used)
    var energyRegisterConfig = GetEnergyConfigFromEtsConfig(etsEEM);

    // error register (or none if not configured)
    var errorConfigFromEtsConfig = GetErrorConfigFromEtsConfig(etsEEM);

    var registers = new RegistersConfiguration(currentRegisterConfig, powerRegisterConfig,
                                               energyRegisterConfig, errorConfigFromEtsConfig);

    ModbusAccessProvider accessProvider = GetModbusAccessProviderFromEtsConfig(etsEEM);

    return new GenericElectricMeter(slot.Slot, etsEEM.ModbusClientId, registers, accessProvider);
  }

  private static RegistersConfiguration<CurrentValue>? GetCurrentConfigFromEtsConfig(EtsChargePoint.ExternalElectricMeterConfig etsEEM)
  {
    // A power-only meter has no current registers; GetPowerConfigFromEtsConfig handles the
    // opposite case, so any other setting yields both.
    if (etsEEM.CurrentPowerConfig == EtsChargePoint.CurrentPowerConfigType.PowerOnly)
    {
      return null;
    }

    ModbusRegisterType modbusRegisterTypeCurrent = etsEEM.IsCurrentInputRegister
                                                     ? ModbusRegisterType.Input
                                                     : ModbusRegisterType.Holding;
    IElectricMeterValueDecoder decoderCurrent = GetDecoder(
      "Current", etsEEM.DecoderCurrent, etsEEM.IsBigEndian, etsEEM.RegWidthCurrent, etsEEM.ScalingCurrent);
    
    // Three-phase meters read L1 to L3. Single-phase meters read only L1. The sum register slot
    // stays null for current.
    return etsEEM.IsThreePhasesConnection
             ? new RegistersConfiguration<CurrentValue>(etsEEM.RegAddrCurrentL1, etsEEM.RegAddrCurrentL2,
                                                        etsEEM.RegAddrCurrentL3, null,
                                                        modbusRegisterTypeCurrent, decoderCurrent)
             : new RegistersConfiguration<CurrentValue>(etsEEM.RegAddrCurrentL1, null,
                                                        null, null,
                                                        modbusRegisterTypeCurrent, decoderCurrent);
  }
  
  private static RegistersConfiguration<PowerValue>? GetPowerConfigFromEtsConfig(EtsChargePoint.ExternalElectricMeterConfig etsEEM)
  {
    // A current-only meter has no power registers.
    if (etsEEM.CurrentPowerConfig == EtsChargePoint.CurrentPowerConfigType.CurrentOnly)
    {
      return null;
    }

    ModbusRegisterType modbusRegisterTypePower = etsEEM.IsPowerInputRegister
                                                   ? ModbusRegisterType.Input
                                                   : ModbusRegisterType.Holding;
    IElectricMeterValueDecoder decoderPower = GetDecoder(
      "Power", etsEEM.DecoderPower, etsEEM.IsBigEndian, etsEEM.RegWidthPower, etsEEM.ScalingPower);

    // As for current, three-phase reads three addresses, single-phase only L1, and there is no sum
    // register.
    return etsEEM.IsThreePhasesConnection
             ? new RegistersConfiguration<PowerValue>(etsEEM.RegAddrPowerL1, etsEEM.RegAddrPowerL2, etsEEM.RegAddrPowerL3,
                                                      null, modbusRegisterTypePower, decoderPower)
             : new RegistersConfiguration<PowerValue>(etsEEM.RegAddrPowerL1, null, null,
                                                      null, modbusRegisterTypePower, decoderPower);
  }

  private static RegistersConfiguration<EnergyValue>? GetEnergyConfigFromEtsConfig(EtsChargePoint.ExternalElectricMeterConfig etsEEM)
  {
    // With energy not used the method returns here, before any decoder is built.
    if (etsEEM.EnergyConfiguration == EtsChargePoint.EnergyConfigurationType.NotUsed)
    {
      return null;
    }

    ModbusRegisterType modbusRegisterTypeEnergy = etsEEM.IsEnergyInputRegister
                                                    ? ModbusRegisterType.Input
                                                    : ModbusRegisterType.Holding;
    IElectricMeterValueDecoder decoderEnergy = GetDecoder(
      "Energy", etsEEM.DecoderEnergy, etsEEM.IsBigEndian, etsEEM.RegWidthEnergy, etsEEM.ScalingEnergy);

    switch (etsEEM.EnergyConfiguration)
    {
      // Per-phase energy follows the same three-phase or L1-only rule as current and power.
      case EtsChargePoint.EnergyConfigurationType.UsePhases:
        return etsEEM.IsThreePhasesConnection
                 ? new RegistersConfiguration<EnergyValue>(etsEEM.RegAddrEnergyL1, etsEEM.RegAddrEnergyL2,
                                                           etsEEM.RegAddrEnergyL3, null,
                                                           modbusRegisterTypeEnergy, decoderEnergy)
                 : new RegistersConfiguration<EnergyValue>(etsEEM.RegAddrEnergyL1, null,
                                                           null, null,
                                                           modbusRegisterTypeEnergy, decoderEnergy);

      case EtsChargePoint.EnergyConfigurationType.UseSum:
        // Sum mode reads a single total register and leaves the three phase addresses null.
        return new RegistersConfiguration<EnergyValue>(null, null, null, etsEEM.RegAddrEnergySum,
                                                       modbusRegisterTypeEnergy, decoderEnergy);

      case EtsChargePoint.EnergyConfigurationType.NotUsed:
      default:
        // Any value other than the two handled modes throws.
        throw new ArgumentOutOfRangeException(nameof(etsEEM.EnergyConfiguration), etsEEM.EnergyConfiguration, null);
    }
  }
  
  /// <summary>
  /// The error register is always read as an unsigned integer with unity scaling. Only its width,
  /// byte order and register type come from the configuration, and the threshold is passed on with
  /// it.
  /// </summary>
  private static RegisterConfigurationError? GetErrorConfigFromEtsConfig(EtsChargePoint.ExternalElectricMeterConfig etsEEM)
  {
    if (!etsEEM.HasErrorRegister)
    {
      return null;
    }

    ModbusRegisterType modbusRegisterTypeError = etsEEM.IsErrorInputRegister
                                                   ? ModbusRegisterType.Input
                                                   : ModbusRegisterType.Holding;
    IElectricMeterValueDecoder decoderError = GetDecoder(
      "Error", EtsChargePoint.DecoderType.UInt, etsEEM.IsBigEndian, etsEEM.RegWidthError, EtsChargePoint.ScalingType.Unity);

    return new RegisterConfigurationError(etsEEM.RegAddrError, modbusRegisterTypeError, decoderError, 
                                          etsEEM.ErrorThreshold);
  }
  
  /// <summary>
  /// Picks a decoder from decoder type and register width: 16, 32 or 64 bits map to the matching
  /// integer or IEEE 754 half, single or double decoder with the configured byte order. Any
  /// combination not matched falls through to the exception at the end.
  /// </summary>
  private static IElectricMeterValueDecoder GetDecoder(string description, 
                                                       EtsChargePoint.DecoderType decoderType,
                                                       bool isBigEndian, 
                                                       EtsChargePoint.RegisterWidthType registerWidth, 
                                                       EtsChargePoint.ScalingType scaling)
  {
    ElectricMeterValueDecoder.Endianness endianness = isBigEndian
                                                        ? ElectricMeterValueDecoder.Endianness.Big
                                                        : ElectricMeterValueDecoder.Endianness.Little;

    switch (decoderType)
    {
      case EtsChargePoint.DecoderType.Iskra:
        // The decoder in this case ignores the configured byte order and register width; both are
        // only logged before the decoder is built from the description and scaling.
        Logger.Info($"Ignore byte-order. {decoderType} is always little-endian.");
        Logger.Info($"Ignore register size. {decoderType} is always 32bit.");

        return new IskraDecoder(1, description, scaling.Factor());

      case EtsChargePoint.DecoderType.UInt:
        if (registerWidth == EtsChargePoint.RegisterWidthType.OneRegister_16Bits)
        {
          return new UInt16Decoder(1, description, endianness, scaling.Factor());
        }

        if (registerWidth == EtsChargePoint.RegisterWidthType.TwoRegisters_32Bits)
        {
          return new UInt32Decoder(1, description, endianness, scaling.Factor());
        }

        if (registerWidth == EtsChargePoint.RegisterWidthType.FourRegisters_64Bits)
        {
          return new UInt64Decoder(1, description, endianness, scaling.Factor());
        }
        break;

      case EtsChargePoint.DecoderType.Int:
        if (registerWidth == EtsChargePoint.RegisterWidthType.OneRegister_16Bits)
        {
          return new Int16Decoder(1, description, endianness, scaling.Factor());
        }

        if (registerWidth == EtsChargePoint.RegisterWidthType.TwoRegisters_32Bits)
        {
          return new Int32Decoder(1, description, endianness, scaling.Factor());
        }

        if (registerWidth == EtsChargePoint.RegisterWidthType.FourRegisters_64Bits)
        {
          return new Int64Decoder(1, description, endianness, scaling.Factor());
        }
        break;

      case EtsChargePoint.DecoderType.Float:
        if (registerWidth == EtsChargePoint.RegisterWidthType.OneRegister_16Bits)
        {
          return new Ieee754HalfFloatDecoder(1, description, endianness, scaling.Factor());
        }

        if (registerWidth == EtsChargePoint.RegisterWidthType.TwoRegisters_32Bits)
        {
          return new Ieee754SingleDecoder(1, description, endianness, scaling.Factor());
        }

        if (registerWidth == EtsChargePoint.RegisterWidthType.FourRegisters_64Bits)
        {
          return new Ieee754DoubleDecoder(1, description, endianness, scaling.Factor());
        }
        break;
    }

    throw new ArgumentOutOfRangeException(
      nameof(decoderType), decoderType, $"Decoder {decoderType} and register width {registerWidth} unsupported");
  }

  private static ModbusAccessProvider GetModbusAccessProviderFromEtsConfig(EtsChargePoint.ExternalElectricMeterConfig etsEEM)
  {
    // TCP uses the meter's own address and port, and RTU uses the serial settings; a connection
    // type of None or any other value throws.
    switch (etsEEM.ConnectionType)
    {
      case EtsChargePoint.ModbusConnectionType.Tcp:
        // A new endpoint is built from the configured address and port for the Modbus IP settings.
        ModbusIpSettings modbusIpSettings = new(
          new IPEndPoint(etsEEM.ExternalElectricMeterModbusIpEndPoint.Address,
                         etsEEM.ExternalElectricMeterModbusIpEndPoint.Port), false);
        Logger.Info($"      IP settings: {modbusIpSettings.ModbusEndPoint.Address}:{modbusIpSettings.ModbusEndPoint.Port}");

        return new ModbusAccessProvider(modbusIpSettings);

      case EtsChargePoint.ModbusConnectionType.Rtu:
        // The data bits setting is a flag: true gives 8 data bits, false gives 7.
        int dataBits = etsEEM.IsEightDataBits ? 8 : 7;

        ModbusSerialSettings modbusSerialSettings = new(true,
                                                        etsEEM.SerialBaudRate.AsSupportedBaudrates(),
                                                        etsEEM.SerialParity, 
                                                        dataBits,
                                                        (StopBits)etsEEM.StopBits);
        Logger.Info($"      Serial settings: {modbusSerialSettings}");

        return new ModbusAccessProvider(modbusSerialSettings);

      case EtsChargePoint.ModbusConnectionType.None:
      default:
        throw new ArgumentOutOfRangeException(nameof(etsEEM.ConnectionType), etsEEM.ConnectionType,
                                              "Invalid connection connection type");
    }
  }

  /// <summary>
  /// Returns the stored multi-point object whose endpoint equals the given one (IPEndPoint equality
  /// compares address and port), or builds one with the factory and stores it, so later slots on
  /// the same endpoint reuse it.
  /// </summary>
  private IMultiChargePoint GetMultiPointInstance(IPEndPoint ipEndPoint,
                                                  Func<IPEndPoint, IMultiChargePoint> createNewMultiChargePoint)
  {
    var multiPointInstance
      = _multiChargePointStore.FirstOrDefault(entry => ipEndPoint.Equals(entry.ModbusIPEndPoint));

    if (multiPointInstance == null)
    {
      // charge point is used first, create it
      multiPointInstance = createNewMultiChargePoint(ipEndPoint);
      _multiChargePointStore.Add(multiPointInstance);
    }

    return multiPointInstance;
  }

  /// <summary>
  /// Walks every CoChargePoint value and adds enum value plus slot offset for each CO in WebPageCOs
  /// or accepted by the predicate. With offset 200, enum value 105 is listed as 305, and the
  /// predicate is asked about that same absolute number.
  /// </summary>
  private List<uint> GetActiveChargePointCo(uint coNumberOffset)
  {
    List<uint> activeCoList = new();
    
    foreach (CoChargePoint co in Enum.GetValues(typeof(CoChargePoint)))
    {
      if (WebPageCOs.Contains(co) 
          || _isCoActivePredicate((uint)co + coNumberOffset))
      {
        activeCoList.Add((uint)co + coNumberOffset);
        Logger.Debug($"     active CO found: {(uint)co + coNumberOffset} ({co:G})");
      }
    }

    return activeCoList;
  }
}
