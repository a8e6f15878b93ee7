/*
 * Reads battery DC power and state of charge from SunSpec register blocks into one BatteryData
 * value. TryGetPropertyValue walks the configured register list in order. Each entry is read and
 * validated through the base class, must be a Block, and is decoded into a PropertyBlockData.
 * FillData then copies the block's entries into a single shared BatteryData, using the injected
 * PropertyName-to-SunSpecDataName mapping to find each data point. The walk stops at the first
 * entry after which both DcPower and SoC are set; until then, later models fill the gaps, and
 * model 160 can also derive DC power from charge and discharge group values.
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
    public class InverterBatteryDataHandler : InverterPropertyHandler
    {
        private readonly IValueMapping<PropertyName, SunSpecDataName> _valueMapping;

        public InverterBatteryDataHandler(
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
        /// Only BatteryData is accepted; any other T is logged and yields default without touching
        /// the registers.
        /// </summary>
        public override T? GetPropertyValue<T>(bool handleCommError = true)
        {
            if (typeof(T) != typeof(BatteryData))
            {
                Logger.Error("Invalid register value type.");
                return default;
            }

            return base.GetPropertyValue<T>(handleCommError);
        }

        /// <summary>
        /// The base walk is replaced because each entry here contributes part of one BatteryData
        /// rather than a whole value.
        /// </summary>
        public override bool TryGetPropertyValue<T>(out T retValue, bool handleCommError = true)
        {
            if (typeof(T) != typeof(BatteryData))
            {
                Logger.Error("Invalid register value type.");
                retValue = default;
                return false;
            }

            // error is the returned result: it turns true once any entry fills data, and false
            // again if an exception escapes.
            var error = false;
            retValue = default;

            try
            {
                var batteryData = new BatteryData();

                foreach (var sunSpecRegConfig in SunSpecRegisterConfigList)
                {
                    // A zero Size is replaced with ModelLength before reading, so the read and the
                    // size check in ValidateRegisterValue use the model length; the change is
                    // stored in the config object, so every later call reads that length too.
                    if (sunSpecRegConfig.RegisterConfig.Size == 0)
                    {
                        sunSpecRegConfig.RegisterConfig.Size = sunSpecRegConfig.ModelLength;
                    }

                    var registerValue = ReadRegister(sunSpecRegConfig, handleCommError);
                    // Entries that fail validation, are not Block data or cannot be decoded are
                    // skipped without ending the walk.
                    if (ValidateRegisterValue(registerValue, sunSpecRegConfig.RegisterConfig) != true
                        || sunSpecRegConfig.RegisterConfig.DataType != RegisterDataType.Block
                        || !TryGetDecodedObjectValue(registerValue, sunSpecRegConfig, out PropertyBlockData? propertyBlockData))
                    {
                        continue;
                    }

                    // retValue is reassigned from batteryData whenever FillData reports success,
                    // so it carries the fields gathered up to that entry, including those from
                    // earlier models.
                    if (propertyBlockData is not null && FillData(sunSpecRegConfig.ModelId, ref propertyBlockData, ref batteryData))
                    {
                        retValue = (T)(object)batteryData;
                        error = true;
                    }

                    // The one-time log records the model in use; the Reset after a walk that found
                    // nothing lets it log again on a later success.
                    if (retValue is not null)
                    {
                        ModelRegisterLog.Log(() =>
                        {
                            return $"Property {CurrentPropertyName} use model {sunSpecRegConfig.ModelId} from data name {sunSpecRegConfig.DataName} with register {sunSpecRegConfig.RegisterConfig.Address}";
                        });
                    }

                    // CheckModelContinuation returns false only when DcPower and SoC are both set.
                    // For example, if the first model gives only SoC, the walk goes on to the next
                    // entry to find power.
                    if (CheckModelContinuation(sunSpecRegConfig, batteryData) != true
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
                // Any exception, including one from a register read, makes the call return false
                // even if retValue already holds partial data.
                error = false;
                Logger.Error("Get property value failed: ", ex);
            }

            return error;
        }

        /// <summary>
        /// Unlike the base version, a missing decoder and a failed parse are logged separately;
        /// both return false with parsedValue left at default, as does a thrown exception.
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
        /// Returns true, meaning keep searching, for a null value, for a type other than
        /// BatteryData, and while DcPower or SoC is still null. A failed cast returns false, which
        /// ends the walk if a value was already assigned.
        /// </summary>
        protected override bool CheckModelContinuation<T>(SunSpecRegisterConfig registerConfig, T? currentValue)
            where T : default
        {
            if (currentValue is null
                || typeof(T) != typeof(BatteryData))
            {
                Logger.Error("Invalid register value type.");
                return true;
            }

            try
            {
                var batteryData = (BatteryData)(object)currentValue;

                return batteryData.DcPower is null
                    || batteryData.SoC is null;
            }
            catch (Exception ex)
            {
                Logger.Error("Cast register value failed: ", ex);
            }

            return false;
        }

        /// <summary>
        /// Sends each property in the decoded block to its filler and ORs the results, so one
        /// filled property is enough to report success. Properties other than DcPower and
        /// StateOfCharge are logged as unsupported.
        /// </summary>
        private bool FillData(ushort modelId, ref PropertyBlockData propertyBlockData, ref BatteryData batteryData)
        {
            var validDataFilled = false;
            foreach (var propertyBlockDataEntry in propertyBlockData.PropertyBlockDataDict)
            {
                var registerBlockData = propertyBlockDataEntry.Value;
                var propertyName = propertyBlockDataEntry.Key;
                switch (propertyName)
                {
                    case PropertyName.DcPower:
                        validDataFilled |= FillPowerData(modelId, ref registerBlockData, ref batteryData.DcPower);
                        break;

                    case PropertyName.StateOfCharge:
                        {
                            // SoC is overwritten by each later model that carries it, unlike DC
                            // power, which keeps the first value found.
                            validDataFilled |= FillDataPoint<float>(ref registerBlockData, PropertyName.StateOfCharge, ref batteryData.SoC, out _);
                        }
                        break;

                    default:
                        Logger.Error($"Property {propertyName} is not supported.");
                        break;
                }
            }

            return validDataFilled;
        }

        /// <summary>
        /// Resolves DC power for one model. A value that is already set is kept and counts as
        /// success, so the first model to supply power wins. Otherwise the mapped data point is
        /// read directly, and only for model 160 is a missing data point derived from group values.
        /// </summary>
        private bool FillPowerData(ushort modelId, ref RegisterBlockData registerBlockData, ref float? dcPower)
        {
            if (dcPower.HasValue)
            {
                Logger.Debug($"Power was already found, so ignore the model {modelId}");
                return true;
            }

            if (FillDataPoint<float>(ref registerBlockData, PropertyName.DcPower, ref dcPower, out var searchDataNameValue))
            {
                return true;
            }

            if (modelId != 160)
            {
                return false;
            }

            // The StCha value is negated and the StDisCha value is added. For example, charge 500
            // with discharge 0 gives -500, and discharge 200 alone gives 200. If neither group is
            // present, dcPower is left unchanged and false is returned.
            float? tempDcPower = null;
            var groupId = "StCha";
            // searchDataNameValue is null when the mapping has no entry for DcPower; in that case
            // no group lookup is tried.
            if (searchDataNameValue.HasValue)
            {
                if (registerBlockData.GetDataFromGroup<float>(SunSpecDataName.IDStr, groupId, searchDataNameValue.Value, out var chargeValue, Logger))
                {
                    tempDcPower = chargeValue * -1;
                }
                else
                {
                    Logger.Debug($"No group data exists for {groupId}");
                }

                groupId = "StDisCha";
                if (registerBlockData.GetDataFromGroup<float>(SunSpecDataName.IDStr, groupId, searchDataNameValue.Value, out var dischargeValue, Logger))
                {
                    if (tempDcPower.HasValue)
                    {
                        tempDcPower += dischargeValue;
                    }
                    else
                    {
                        tempDcPower = dischargeValue;
                    }
                }
                else
                {
                    Logger.Debug($"No group data exists for {groupId}");
                }
            }

            if (tempDcPower.HasValue)
            {
                dcPower = tempDcPower.Value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up the SunSpec data name for propertyName and reads it from the block. value is
        /// written only on success, so a miss keeps whatever an earlier model set. The data name is
        /// returned even when the read fails, and FillPowerData uses it for its group lookups.
        /// </summary>
        private bool FillDataPoint<T>(ref RegisterBlockData registerBlockData, PropertyName propertyName, ref T? value, out SunSpecDataName? searchDataName)
            where T : struct
        {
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
