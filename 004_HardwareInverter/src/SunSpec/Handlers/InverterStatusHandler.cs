/*
 * Reads the inverter status by restricting the base register walk to InverterStatus and deciding,
 * per data name, whether to keep looking. For OperatingState, DerInverterState, StorageSta and
 * BatteryState, an Unknown status sends the walk on to the next config. For any other data name,
 * the first decoded status is final.
 */
using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;
using System;
using System.Collections.Generic;
using UnitValues;

namespace HardwareInverter.SunSpec.Handlers
{
    public class InverterStatusHandler : InverterPropertyHandler
    {
        public InverterStatusHandler(
            SlotNumber slotNumber,
            Func<HardwareComponentsShared.ModbusIndividualAddress, ushort, ushort, bool, ushort?, ushort[]> readRegisters,
            List<SunSpecRegisterConfig> sunSpecRegisterConfigList,
            string? propertyName = default)
            : base(slotNumber, readRegisters, sunSpecRegisterConfigList, propertyName)
        { }

        /// <summary>
        /// Other types are logged and yield default without reading registers.
        /// </summary>
        public override T? GetPropertyValue<T>(bool handleCommError = true)
        {
            if (typeof(T) != typeof(InverterStatus))
            {
                Logger.Error("Invalid register value type.");
                return default;
            }

            return base.GetPropertyValue<T>(handleCommError);
        }

        /// <summary>
        /// After the type check, the base walk does the work, using this class's
        /// CheckModelContinuation.
        /// </summary>
        public override bool TryGetPropertyValue<T>(out T retValue, bool handleCommError = true)
        {
            if (typeof(T) != typeof(InverterStatus))
            {
                Logger.Error("Invalid register value type.");
                retValue = default;
                return false;
            }

            return base.TryGetPropertyValue(out retValue, handleCommError);
        }

        /// <summary>
        /// Null or non-InverterStatus values return true and keep the walk going; a failed cast
        /// returns false. For example, if OperatingState decodes as Unknown and BatteryState then
        /// decodes as Available, the walk returns Available.
        /// </summary>
        protected override bool CheckModelContinuation<T>(SunSpecRegisterConfig registerConfig, T? currentValue)
            where T : default
        {
            if (currentValue is null
                || typeof(T) != typeof(InverterStatus))
            {
                Logger.Error("Invalid register value type.");
                return true;
            }

            try
            {
                var inverterStatus = (InverterStatus)(object)currentValue;

                return registerConfig.DataName switch
                {
                    SunSpecDataName.OperatingState => inverterStatus == InverterStatus.Unknown,
                    SunSpecDataName.DerInverterState => inverterStatus == InverterStatus.Unknown,
                    SunSpecDataName.StorageSta => inverterStatus == InverterStatus.Unknown,
                    SunSpecDataName.BatteryState => inverterStatus == InverterStatus.Unknown,
                    _ => false
                };
            }
            catch (Exception ex)
            {
                Logger.Error("Cast register value failed: ", ex);
            }

            return false;
        }
    }
}
