/*
 * Discovery scans from a start address with a register-read delegate against a list of required
 * properties; TryGetRegister and GetSunSpecRegisterConfig look up register configs per
 * PropertyName, and ClientId names the Modbus device.
 */
using System.Collections.Generic;
using HardwareComponentsShared;
using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.Interfaces;

/// <summary>
///     Defines an object to handle the sun spec commands.
/// </summary>
public interface ISunSpec
{
    bool Discovery(
        ushort startAddress,
        List<SupportedProperty> requiredProperties,
        ReadRegistersDelegate readRegisters);

    bool TryGetRegister(
        PropertyName propertyName,
        out RegisterConfig? registerConfig);

    List<SunSpecRegisterConfig>? GetSunSpecRegisterConfig(
        PropertyName propertyName);

    ISunSpecRegisterProvider? Provider { get; }

    ModbusIndividualAddress ClientId { get; }
}
