/*
 * Turns an ETS meter-type setting and a DPT code byte into the converter that reads incoming
 * smart-meter KNX values. BuildToCurrent chooses by meter type. Power readings get a
 * power-to-current converter and current readings get a current converter, each built with a unit
 * looked up from the same DPT byte. BuildToPower always takes the power path. Each choice is
 * logged, and any meter type or DPT byte outside the handled cases throws
 * ArgumentOutOfRangeException; nothing falls back to a default.
 */
using FentaTo.ETSConfiguration;
using log4net;
using System;

namespace FentaTo.Converters
{
    public static class CurrentPowerConverterFactory
    {
        /// <summary>
        /// Log singleton.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CurrentPowerConverterFactory).FullName);

        /// <summary>
        /// The DPT byte is read against the power-code table or the current-code table depending on
        /// the meter type, so the same byte can select different DPTs on the two paths.
        /// </summary>
        public static KnxValueToCurrentValue BuildToCurrent(
            EtsConfiguration.ExternalKnxSmartMeterType etsExternalKnxSmartMeterType,
            byte etsDlmMeterTypeDptCode)
        {
            switch (etsExternalKnxSmartMeterType)
            {
                case EtsConfiguration.ExternalKnxSmartMeterType.Power:
                    Logger.Info("DLM value inputs configured as power");
                    return new KnxPowerValueToCurrentValue(GetPowerUnitFromDptCode(etsDlmMeterTypeDptCode));
                case EtsConfiguration.ExternalKnxSmartMeterType.Current:
                    Logger.Info("DLM value inputs configured as current");
                    return new KnxCurrentValueToCurrentValue(GetCurrentUnitFromDptCode(etsDlmMeterTypeDptCode));
                default:
                    throw new ArgumentOutOfRangeException(nameof(etsExternalKnxSmartMeterType), etsExternalKnxSmartMeterType, null);
            }
        }

        /// <summary>
        /// Takes no meter type and always reads the byte as a power DPT code; a byte that matches
        /// no power code throws.
        /// </summary>
        public static KnxValueToPowerValue BuildToPower(byte etsDlmMeterTypeDptCode)
        {
            Logger.Info("DLM value inputs configured as power");
            return new KnxPowerValueToPowerValue(GetPowerUnitFromDptCode(etsDlmMeterTypeDptCode));
        }

        private static UnitValues.CurrentUnit GetCurrentUnitFromDptCode(byte etsDlmMeterTypeDptCode)
        {
            // The raw byte is cast to the enum without a range check, so any value not named below
            // lands in default and throws. Both 7.012 and 9.021 map to milliampere; only 14.019
            // maps to ampere.
            switch ((EtsConfiguration.LoadManagementCurrentDptCode)etsDlmMeterTypeDptCode)
            {
                case EtsConfiguration.LoadManagementCurrentDptCode.Dpt7_012:
                    Logger.Info("DPT 7.012 detected: interpret as 'mA'");
                    return UnitValues.CurrentUnit.MilliAmpere;
                case EtsConfiguration.LoadManagementCurrentDptCode.Dpt9_021:
                    Logger.Info("DPT 9.021 detected: interpret as 'mA'");
                    return UnitValues.CurrentUnit.MilliAmpere;
                case EtsConfiguration.LoadManagementCurrentDptCode.Dpt14_019:
                    Logger.Info("DPT 14.019 detected: interpret as 'A'");
                    return UnitValues.CurrentUnit.Ampere;
                default:
                    throw new ArgumentOutOfRangeException(nameof(etsDlmMeterTypeDptCode), etsDlmMeterTypeDptCode, null);
            }
        }

        private static UnitValues.PowerUnit GetPowerUnitFromDptCode(byte etsDlmMeterTypeDptCode)
        {
            // The chosen unit scales every later reading, so a kW code applied to watt data
            // misreads values by a factor of 1000.
            switch ((EtsConfiguration.LoadManagementPowerDptCode)etsDlmMeterTypeDptCode)
            {
                case EtsConfiguration.LoadManagementPowerDptCode.Dpt9_024:
                    Logger.Info("DPT 9.024 detected: interpret as 'kW'");
                    return UnitValues.PowerUnit.KiloWatt;
                case EtsConfiguration.LoadManagementPowerDptCode.Dpt14_056:
                    Logger.Info("DPT 14.056 detected: interpret as 'W'");
                    return UnitValues.PowerUnit.Watt;
                default:
                    throw new ArgumentOutOfRangeException(nameof(etsDlmMeterTypeDptCode), etsDlmMeterTypeDptCode, null);
            }
        }
    }
}
