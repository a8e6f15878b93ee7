/*
 * Builds a handler for one property and slot from a register-read function and the SunSpec
 * register configs to read; the result may be null.
 */
using System;
using System.Collections.Generic;
using HardwareComponentsShared;
using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;
using UnitValues;

namespace HardwareInverter.Interfaces;

public interface IInverterPropertyProvider
{
    IInverterPropertyHandler? CreateInverterPropertyHandler(
        PropertyName propertyName,
        SlotNumber slotNumber,
        Func<ModbusIndividualAddress, ushort, ushort, bool, ushort?, ushort[]> readRegistersFunc,
        List<SunSpecRegisterConfig> sunSpecRegisterConfigs);
}
