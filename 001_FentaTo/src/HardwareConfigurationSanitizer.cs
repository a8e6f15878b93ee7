/*
 * Checks the configuration of charge points, external electric meters and inverters one slot at a
 * time before that hardware is created. Each check works out how the device is reached (serial
 * Modbus client ID, Modbus over IP, or cloud credentials) and returns Failed when the
 * configuration switches the device off. It also returns Failed when the same address is already
 * claimed by an earlier slot on this instance. The claimed IDs, IP configurations and serial
 * numbers build up across calls, so the order of calls decides which slot keeps a contested
 * address. Slots with duplicates or failed creation are collected in SlotsWithConfigError.
 */
using System;
using System.Collections.Generic;
using FentaTo.DataTypes.Enums;
using FentaTo.DataTypes.Structs;
using FentaTo.ETSConfiguration;
using log4net;
using ModbusCommunicationManager;
using UnitValues;

namespace FentaTo
{
    public sealed class HardwareConfigurationSanitizer
    {
        private static ILog _logger;

        /// <summary>
        /// Client IDs claimed by serial charge points and by RTU external meters share this list,
        /// so a clash between the two kinds is caught as well.
        /// </summary>
        private readonly List<byte> _usedIDs = new List<byte>();
        /// <summary>
        /// List.Contains compares entries with ModbusIpDeviceConfig's own equality.
        /// </summary>
        private readonly List<ModbusIpDeviceConfig> _usedIPs = new List<ModbusIpDeviceConfig>();
        private readonly List<string> _usedSerialNumber = new List<string>();

        /// <summary>
        /// Only entries for duplicate addresses and for exceptions caught in
        /// DoActionAndHandleExceptionAsConfigurationError are added. Devices switched off by their
        /// configuration return Failed without an entry here. Entries are never checked for
        /// duplicates, so the same slot and component can be listed more than once.
        /// </summary>
        public IList<ConfigErrorComponent> SlotsWithConfigError { get; } = new List<ConfigErrorComponent>();

        public HardwareConfigurationSanitizer(ILog logger)
        {
            _logger = logger;
        }

        public SanityCheckResult DoChargePointSanityChecks(SlotNumber slot, EtsChargePoint chargePointConfig)
        {
            // A Cloud result leads to the credential checks, and Unknown switches the charge point
            // off. A transport type outside these four throws.
            switch (GetTransportType(chargePointConfig))
            {
                case TransportType.Serial:
                    return DoSerialSanityChecks(HardwareComponent.ChargePoint,
                        slot,
                        chargePointConfig.ModbusClientId);
                case TransportType.IP:
                    var ip = GetModbusIpDeviceConfig(chargePointConfig);
                    return DoIpSanityChecks(HardwareComponent.ChargePoint, slot, ip);
                case TransportType.Cloud:
                    return DoCloudSanityChecks(HardwareComponent.ChargePoint,
                        slot,
                        chargePointConfig.CloudCredentials);
                case TransportType.Unknown:
                    _logger.Info("   TransportType 'unknown' disables ChargePoint");
                    return SanityCheckResult.Failed;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public SanityCheckResult DoExternalElectricMeterSanityChecks(SlotNumber slot, 
            EtsChargePoint.ExternalElectricMeterConfig config)
        {
            switch (config.ConnectionType)
            {
                case EtsChargePoint.ModbusConnectionType.None:
                    _logger.Info("   ModbusConnectionType 'none' disables ExternalElectricMeter");
                    return SanityCheckResult.Failed;
                // The TCP endpoint is wrapped as a single device, so it is checked against the
                // same claimed IP list as charge points and inverters.
                case EtsChargePoint.ModbusConnectionType.Tcp:
                    return DoIpSanityChecks(HardwareComponent.ExternalElectricMeter, 
                        slot, 
                        ModbusIpDeviceConfig.SingleDevice(config.ExternalElectricMeterModbusIpEndPoint));
                case EtsChargePoint.ModbusConnectionType.Rtu:
                    return DoSerialSanityChecks(HardwareComponent.ExternalElectricMeter,
                        slot,
                        config.ModbusClientId);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public SanityCheckResult DoInverterSanityChecks(SlotNumber slot, EtsSolarInverter inverterConfig)
        {
            if (inverterConfig.SolarInverterType == InverterType.Unknown)
            {
                _logger.Info("   InverterType 'unknown' disables Inverter");
                return SanityCheckResult.Failed;
            }

            var ip = GetModbusIpDeviceConfig(inverterConfig);
            return DoIpSanityChecks(HardwareComponent.Inverter, slot, ip);
        }

        public SanityCheckResult DoInverterSanityChecks(SlotNumber slot, EtsBatteryInverter inverterConfig)
        {
            if (inverterConfig.BatteryInverterType == InverterType.Unknown)
            {
                _logger.Info("   InverterType 'unknown' disables Inverter");
                return SanityCheckResult.Failed;
            }

            var ip = GetModbusIpDeviceConfig(inverterConfig);
            return DoIpSanityChecks(HardwareComponent.Inverter, slot, ip);
        }

        /// <summary>
        /// Runs the create action for one slot and logs any failure as fatal. The serial port
        /// defect exception is logged and rethrown, so it reaches the caller and no config error is
        /// recorded. A NullReferenceException is logged with its message only, while any other
        /// exception is logged together with the exception object. Both of these are swallowed and
        /// the slot is recorded in SlotsWithConfigError. The more specific catch clauses must stay
        /// ahead of the general one.
        /// </summary>
        public void DoActionAndHandleExceptionAsConfigurationError(SlotNumber slot, 
            HardwareComponent hardwareComponent, 
            Action action)
        {
            try
            {
                action();
            }
            catch (ZalveLorSerialPortDefectException e)
            {
                _logger.Fatal($"Create {ToDescriptionString(hardwareComponent)} {slot} failed: {e.Message}");
                throw;
            }
            catch (NullReferenceException e)
            {
                _logger.Fatal($"Create {ToDescriptionString(hardwareComponent)} {slot} failed: {e.Message}");
                AddSlotsWithConfigError(slot, hardwareComponent);
            }
            catch (Exception ex)
            {
                _logger.Fatal($"Create {ToDescriptionString(hardwareComponent)} {slot} failed.", ex);
                AddSlotsWithConfigError(slot, hardwareComponent);
            }
        }

        /// <summary>
        /// Supplies the component name used in log messages. A component without a case here throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string ToDescriptionString(HardwareComponent hardwareComponent)
        {
            switch (hardwareComponent)
            {
                case HardwareComponent.ChargePoint:
                    return "ChargePoint";
                case HardwareComponent.ExternalElectricMeter:
                    return "ExternalElectricMeter";
                case HardwareComponent.Inverter:
                    return "Inverter";
                default:
                    throw new ArgumentOutOfRangeException(nameof(hardwareComponent), hardwareComponent, null);
            }
        }

        private SanityCheckResult DoSerialSanityChecks(HardwareComponent hardwareComponent, 
            SlotNumber slot, 
            byte modbusClientId)
        {
            // Client ID 0 is read as the device being switched off, not as an error. For that
            // reason no config error is recorded for it.
            if (modbusClientId == 0)
            {
                _logger.Info($"   ModbusClientId '0' disables {ToDescriptionString(hardwareComponent)}");
                return SanityCheckResult.Failed;
            }

            // Checked before claiming the ID, so the first slot keeps it. For example, if two
            // slots both use ID 5, the first passes and claims 5, while the second fails and is
            // recorded.
            if (_usedIDs.Contains(modbusClientId))
            {
                _logger.Error($"   ModbusClientId {modbusClientId} already in use");
                AddSlotsWithConfigError(slot, hardwareComponent);
                return SanityCheckResult.Failed;
            }

            _usedIDs.Add(modbusClientId);
            return SanityCheckResult.Passed;
        }

        private SanityCheckResult DoIpSanityChecks(HardwareComponent hardwareComponent, 
            SlotNumber slot, 
            ModbusIpDeviceConfig modbusIpDevice)
        {
            // A configuration marked as disabled returns Failed without an error entry. The None,
            // missing port and missing unit identifier cases below throw to the caller instead.
            if (modbusIpDevice.IsDisabled())
            {
                _logger.Info($"   IP-Address '{ModbusIpDeviceConfig.DisabledByIP}' disables {ToDescriptionString(hardwareComponent)}");
                return SanityCheckResult.Failed;
            }

            if (modbusIpDevice.IsNone())
            {
                throw new Exception("None IP-Address configuration.");
            }

            if (modbusIpDevice.IsPortMissing())
            {
                throw new Exception("Missing TCP Port configuration.");
            }

            if (modbusIpDevice.IsUnitIdentifierMissing())
            {
                throw new Exception("Missing Modbus Id configuration.");
            }

            // The address is claimed only after every check above has passed. A configuration that
            // throws or is disabled therefore never blocks a later slot.
            if (_usedIPs.Contains(modbusIpDevice))
            {
                _logger.Error($"   IP-Config {modbusIpDevice} already in use");
                AddSlotsWithConfigError(slot, hardwareComponent);
                return SanityCheckResult.Failed;
            }

            _usedIPs.Add(modbusIpDevice);
            return SanityCheckResult.Passed;
        }

        private SanityCheckResult DoCloudSanityChecks(HardwareComponent hardwareComponent,
            SlotNumber slot,
            EtsChargePoint.CloudCredentialsConfig cloudCredentials)
        {
            // Empty or null serial number, user or password each switch the device off. The first
            // empty field found decides which message is logged.
            if (string.IsNullOrEmpty(cloudCredentials.SerialNumber))
            {
                _logger.Info($"   Empty serial number disables {ToDescriptionString(hardwareComponent)}");
                return SanityCheckResult.Failed;
            }

            if (string.IsNullOrEmpty(cloudCredentials.User))
            {
                _logger.Info($"   Empty user name disables {ToDescriptionString(hardwareComponent)}");
                return SanityCheckResult.Failed;
            }

            if (string.IsNullOrEmpty(cloudCredentials.Password))
            {
                _logger.Info($"   Empty password disables {ToDescriptionString(hardwareComponent)}");
                return SanityCheckResult.Failed;
            }

            // Serial numbers are compared as exact strings, so values that differ only in case
            // count as different devices.
            if (_usedSerialNumber.Contains(cloudCredentials.SerialNumber))
            {
                _logger.Error($"   Serial number {cloudCredentials.SerialNumber} already in use");
                AddSlotsWithConfigError(slot, hardwareComponent);
                return SanityCheckResult.Failed;
            }

            _usedSerialNumber.Add(cloudCredentials.SerialNumber);
            return SanityCheckResult.Passed;
        }

        private ModbusIpDeviceConfig GetModbusIpDeviceConfig(EtsChargePoint chargePointConfig)
        {
            // The type in the first case is treated as sharing one IP device and is told apart by
            // port. The type in the second case is told apart by its Modbus client ID on a shared
            // endpoint. Every other type is one device per endpoint, so two slots pointing at the
            // same endpoint would clash.
            switch (chargePointConfig.ChargePointType)
            {
                case ChargePointType.mennekesAmedioProfessional_V_5_12:
                    return ModbusIpDeviceConfig.MultiDeviceByPort(chargePointConfig.ChargePointModbusIpEndPoint);

                case ChargePointType.alfenEveDoubleProLine:
                    return ModbusIpDeviceConfig.MultiDeviceByIdentifier(chargePointConfig.ChargePointModbusIpEndPoint,
                        chargePointConfig.ModbusClientId);

                default:
                    return ModbusIpDeviceConfig.SingleDevice(chargePointConfig.ChargePointModbusIpEndPoint);
            }
        }

        private ModbusIpDeviceConfig GetModbusIpDeviceConfig(EtsSolarInverter inverterConfig)
        {
            return ModbusIpDeviceConfig.SingleDevice(inverterConfig.InverterModbusIpEndPoint);
        }

        private ModbusIpDeviceConfig GetModbusIpDeviceConfig(EtsBatteryInverter inverterConfig)
        {
            return ModbusIpDeviceConfig.SingleDevice(inverterConfig.InverterModbusIpEndPoint);
        }

        /// <summary>
        /// Maps each known charge point type to how it is reached. Unknown maps to Unknown, which
        /// switches the charge point off. Any type not listed throws, so a new type must be added
        /// here before it can be configured.
        /// </summary>
        private static TransportType GetTransportType(EtsChargePoint etsCp)
        {
            switch (etsCp.ChargePointType)
            {
                case ChargePointType.abbTerraAc:
                case ChargePointType.ablEMH1_1W2201:
                case ChargePointType.ablEMH1_1W1121:
                case ChargePointType.ablEMH1_1W2221:
                case ChargePointType.ablEMH1_basic_1W2208:
                case ChargePointType.mennekesAmtronCompact:
                case ChargePointType.mennekesAmtron4You300:
                case ChargePointType.stoehrBaseLineRTU:
                case ChargePointType.stoehrDesignLineRTU:
                case ChargePointType.stoehrDesignTowerRTU:
                case ChargePointType.heidelbergEnergyControl:
                case ChargePointType.schrackIChargeCionHome:
                case ChargePointType.schrackIChargeCionSemipublic:
                    return TransportType.Serial;
                case ChargePointType.abbEvLunicProS_V3_10_16:
                case ChargePointType.abbEvLunicProM_V1_11:
                case ChargePointType.ebeeAll_V5_12:
                case ChargePointType.kebaKeContactP30CSeries_V3_10_16:
                case ChargePointType.kebaKeContactP30XSeries_V1_11:
                case ChargePointType.mennekesAmtronXtra:
                case ChargePointType.mennekesAmtronPremium:
                case ChargePointType.mennekesAmtronProfessional_V_5_12:
                case ChargePointType.mennekesAmedioProfessional_V_5_12:
                case ChargePointType.mennekesAmtronChargeControl11:
                case ChargePointType.mennekesAmtronChargeControl11C2:
                case ChargePointType.heidelbergConnectHome:
                case ChargePointType.alfenEveSingleSLine:
                case ChargePointType.alfenEveSingleProLine:
                case ChargePointType.alfenEveDoubleProLine:
                case ChargePointType.eweGoWallboxSmartLight:
                case ChargePointType.eweGoWallboxSmart:
                case ChargePointType.schneiderEvLinkWallboxG4Smart:
                case ChargePointType.schrackIChargeCionPro:
                case ChargePointType.gozalveLorrGemini:
                case ChargePointType.gozalveLorrGeminiFlex:
                case ChargePointType.gozalveLorrHomeFix:
                case ChargePointType.gozalveLorrHomePlus:
                case ChargePointType.waltherWerkeSmartEvoUno:
                case ChargePointType.waltherWerkeSmartEvoUnoConnect:
                case ChargePointType.spelsbergWallboxSmartPro:
                    return TransportType.IP;
                case ChargePointType.Unknown:
                    return TransportType.Unknown;
                default:
                    throw new ArgumentOutOfRangeException("Unknown ChargePointType");
            }
        }

        /// <summary>
        /// Appends without checking whether the slot was already recorded.
        /// </summary>
        private void AddSlotsWithConfigError(SlotNumber slot, HardwareComponent hardwareComponent)
        {
            SlotsWithConfigError.Add(new ConfigErrorComponent()
            {
                Slot = slot,
                ErrorHardwareComponent = hardwareComponent
            });
        }
    }
}
