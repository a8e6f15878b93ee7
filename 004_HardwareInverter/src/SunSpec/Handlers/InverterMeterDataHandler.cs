/*
 * Reads per-phase AC current and real power from SunSpec meter register blocks into one MeterData
 * value. TryGetPropertyValue goes through the configured register list in order, reading,
 * validating and decoding each Block entry into a PropertyBlockData. FillData writes that block's
 * entries into the matching MeterData fields, looking up data names through the injected
 * PropertyName-to-SunSpecDataName mapping and wrapping the floats as Ampere or Watt. The walk
 * stops at the first entry after which both L1 real power and L1 current are present; L2 and L3
 * play no part in when it stops.
 */
using HardwareInverter.DataTypes;
using HardwareInverter.Interfaces;
using HardwareInverter.SunSpec.DataTypes;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnitValues;

namespace HardwareInverter.SunSpec.Handlers
{
    public class InverterMeterDataHandler : InverterPropertyHandler
    {
        /// <summary>
        /// Supplies the SunSpec data name for each meter PropertyName; a property without an entry
        /// is logged and left unfilled.
        /// </summary>
        private readonly IValueMapping<PropertyName, SunSpecDataName> _valueMapping;

        public InverterMeterDataHandler(
            SlotNumber slotNumber,
            Func<HardwareComponentsShared.ModbusIndividualAddress, ushort, ushort, bool, ushort?, ushort[]> readRegisters,
            List<SunSpecRegisterConfig> sunSpecRegisterConfigList,
            IValueMapping<PropertyName, SunSpecDataName> valueMapping,
            string? propertyName = default)
            : base(slotNumber, readRegisters, sunSpecRegisterConfigList, propertyName)
        {
            _valueMapping = valueMapping;
        }

        /// <summary>
        /// Rejects any T other than MeterData with an error log and default, before any register is
        /// read.
        /// </summary>
        public override T? GetPropertyValue<T>(bool handleCommError = true)
        {
            if (typeof(T) != typeof(MeterData))
            {
                Logger.Error("Invalid register value type.");
                return default;
            }

            return base.GetPropertyValue<T>(handleCommError);
        }

        /// <summary>
        /// The base walk is replaced so that several models can fill one MeterData, rather than
        /// each yielding a whole value.
        /// </summary>
        public override bool TryGetPropertyValue<T>(out T retValue, bool handleCommError = true)
        {
            if (typeof(T) != typeof(MeterData))
            {
                Logger.Error("Invalid register value type.");
                retValue = default;
                return false;
            }

            // error is the returned result: it is true once any entry has filled a field, and
            // false if nothing was filled or an exception was thrown.
            var error = false;
            retValue = default;

            try
            {
                var meterData = new MeterData();

                foreach (var sunSpecRegConfig in SunSpecRegisterConfigList)
                {
                    // A zero Size is replaced by ModelLength and stored in the config itself, so
                    // both the read and the length check in ValidateRegisterValue use the full
                    // model length, on this call and every later one.
                    if (sunSpecRegConfig.RegisterConfig.Size == 0)
                    {
                        sunSpecRegConfig.RegisterConfig.Size = sunSpecRegConfig.ModelLength;
                    }

                    var registerValue = ReadRegister(sunSpecRegConfig, handleCommError);
                    // Entries that are invalid, not Block data or undecodable are skipped, and the
                    // next entry is tried.
                    if (ValidateRegisterValue(registerValue, sunSpecRegConfig.RegisterConfig) != true
                        || sunSpecRegConfig.RegisterConfig.DataType != RegisterDataType.Block
                        || !TryGetDecodedObjectValue(registerValue, sunSpecRegConfig, out PropertyBlockData? propertyBlockData))
                    {
                        continue;
                    }

                    // retValue is reassigned from meterData each time FillData succeeds, so it
                    // holds the fields gathered from all models so far.
                    if (propertyBlockData is not null && FillData(sunSpecRegConfig.ModelId, ref propertyBlockData, ref meterData))
                    {
                        retValue = (T)(object)meterData;
                        error = true;
                    }

                    // The model in use is logged through the one-time log; when a walk fills
                    // nothing, the Reset below lets it log again on a later successful call.
                    if (retValue is not null)
                    {
                        ModelRegisterLog.Log(() =>
                        {
                            return $"Property {CurrentPropertyName} use model {sunSpecRegConfig.ModelId} from data name {sunSpecRegConfig.DataName} with register {sunSpecRegConfig.RegisterConfig.Address}";
                        });
                    }

                    // For example, if the first model gives only L1 current, AcRealPowerL1 stays
                    // null, so the walk goes on and a later model may add the power.
                    if (CheckModelContinuation(sunSpecRegConfig, meterData) != true
                        && retValue is not null)
                    {
                        return true;
                    }
                }

                if (error != true)
                {
                    ModelRegisterLog.Reset();
                }
            }
            catch (Exception ex)
            {
                // An exception ends the walk with false, even if retValue already holds fields
                // from earlier entries.
                error = false;
                Logger.Error("Get property value failed: ", ex);
            }

            return error;
        }

        /// <summary>
        /// Separates a missing decoder from a failed parse in the debug log; any failure, thrown or
        /// not, returns false with parsedValue at default.
        /// </summary>
        protected override bool TryGetDecodedObjectValue<T>([DisallowNull] ushort[] registerValue, SunSpecRegisterConfig registerConfig, [NotNullWhen(true)] out T? parsedValue)
            where T : default
        {
            parsedValue = default;

            try
            {
                var valueDecoder = registerConfig.RegisterConfig.ValueDecoder;
                if (valueDecoder is not null)
                {
                    if (valueDecoder.TryParseValue(registerValue, out parsedValue))
                    {
                        return true;
                    }

                    Logger.Debug("Decode register value failed.");
                }
                else
                {
                    Logger.Debug("Decode register value failed: missing decoder");
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Parse value failed: ", ex);
            }

            return false;
        }

        /// <summary>
        /// True means keep searching. It is returned for null or non-MeterData values and while L1
        /// power or L1 current is missing. Only these two L1 fields are checked, so a meter lacking
        /// L2 or L3 still ends the walk. A failed cast returns false.
        /// </summary>
        protected override bool CheckModelContinuation<T>(SunSpecRegisterConfig registerConfig, T? currentValue)
            where T : default
        {
            if (currentValue is null
                || typeof(T) != typeof(MeterData))
            {
                Logger.Error("Invalid register value type.");
                return true;
            }

            try
            {
                var meterData = (MeterData)(object)currentValue;

                return meterData.Power.AcRealPowerL1 == null
                    || meterData.Current.AcCurrentL1 == null;
            }
            catch (Exception ex)
            {
                Logger.Error("Cast register value failed: ", ex);
            }

            return false;
        }

        /// <summary>
        /// Routes each property in the decoded block to the filler for its phase and ORs the
        /// results, so any single filled field counts as success; unknown properties are logged and
        /// ignored.
        /// </summary>
        private bool FillData(ushort modelId, ref PropertyBlockData propertyBlockData, ref MeterData meterData)
        {
            var validDataFilled = false;
            foreach (var propertyBlockDataEntry in propertyBlockData.PropertyBlockDataDict)
            {
                var registerBlockData = propertyBlockDataEntry.Value;
                var propertyName = propertyBlockDataEntry.Key;
                switch (propertyName)
                {
                    case PropertyName.MeterAcCurrentL1:
                        validDataFilled |= FillCurrentData(ref registerBlockData, propertyName, ref meterData.Current.AcCurrentL1, out _);
                        break;

                    case PropertyName.MeterAcCurrentL2:
                        validDataFilled |= FillCurrentData(ref registerBlockData, propertyName, ref meterData.Current.AcCurrentL2, out _);
                        break;

                    case PropertyName.MeterAcCurrentL3:
                        validDataFilled |= FillCurrentData(ref registerBlockData, propertyName, ref meterData.Current.AcCurrentL3, out _);
                        break;

                    case PropertyName.MeterAcRealPowerL1:
                        validDataFilled |= FillPowerData(ref registerBlockData, propertyName, ref meterData.Power.AcRealPowerL1, out _);
                        break;

                    case PropertyName.MeterAcRealPowerL2:
                        validDataFilled |= FillPowerData(ref registerBlockData, propertyName, ref meterData.Power.AcRealPowerL2, out _);
                        break;

                    case PropertyName.MeterAcRealPowerL3:
                        validDataFilled |= FillPowerData(ref registerBlockData, propertyName, ref meterData.Power.AcRealPowerL3, out _);
                        break;

                    default:
                        Logger.Error($"Property {propertyName} is not supported.");
                        break;
                }
            }

            return validDataFilled;
        }

        /// <summary>
        /// Wraps a found float as Ampere; when the data point is missing, the field is left as it
        /// was and false is returned. A later model with the same property overwrites an earlier
        /// value.
        /// </summary>
        private bool FillCurrentData(ref RegisterBlockData registerBlockData, PropertyName propertyName, ref Ampere value, out SunSpecDataName? searchDataName)
        {
            if (FillDataPoint<float>(ref registerBlockData, propertyName, out float? floatValue, out searchDataName))
            {
                if (floatValue.HasValue)
                {
                    value = new Ampere(floatValue.Value);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Works the same way as FillCurrentData but produces Watt; T is inferred as float from
        /// floatValue.
        /// </summary>
        private bool FillPowerData(ref RegisterBlockData registerBlockData, PropertyName propertyName, ref Watt value, out SunSpecDataName? searchDataName)
        {
            if (FillDataPoint(ref registerBlockData, propertyName, out float? floatValue, out searchDataName))
            {
                if (floatValue.HasValue)
                {
                    value = new Watt(floatValue.Value);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves the SunSpec data name for propertyName and reads it from the block. value is
        /// reset to default first, so it is null on every failure path, and searchDataName is
        /// returned even when the read fails.
        /// </summary>
        private bool FillDataPoint<T>(ref RegisterBlockData registerBlockData, PropertyName propertyName, out T? value, out SunSpecDataName? searchDataName)
            where T : struct
        {
            value = default;
            searchDataName = _valueMapping.GetAssignedValue(propertyName);
            if (searchDataName == null)
            {
                Logger.Error($"Missing assigned value for {propertyName:G}");
                return false;
            }

            if (registerBlockData.GetDataFromBlock(searchDataName.Value, out T parsedValue, Logger))
            {
                value = parsedValue;
                return true;
            }

            return false;
        }
    }
}
