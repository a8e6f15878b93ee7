/*
 * Groups a SunSpec model's id and length, the Modbus client, a data name and its register layout
 * into one record compared by field values.
 */
using HardwareComponentsShared;
using HardwareInverter.DataTypes;

namespace HardwareInverter.SunSpec.DataTypes
{
    public record SunSpecRegisterConfig
    {
        public ushort ModelId;
        public ushort ModelLength;
        public ModbusIndividualAddress ClientId;
        public SunSpecDataName DataName;
        public RegisterConfig RegisterConfig;
    }
}
