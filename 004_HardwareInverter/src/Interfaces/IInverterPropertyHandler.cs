using System;
using System.Collections.Generic;
using HardwareComponentsShared;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.Interfaces;

/// <summary>
///     Defines a inverter property handler.
/// </summary>
public interface IInverterPropertyHandler
{
    /// <summary>
    /// Register read callback taking client id, start address, count, a flag and an optional value,
    /// and returning the words read.
    /// </summary>
    Func<ModbusIndividualAddress, ushort, ushort, bool, ushort?, ushort[]>? ReadRegistersFunc { init; }

    /// <summary>
    ///     Gets a list of <see cref="SunSpecRegisterConfig" />.
    /// </summary>
    List<SunSpecRegisterConfig>? SunSpecRegisterConfigList { init; }

    /// <summary>
    /// Returns null when the value cannot be read; with handleCommError set, communication errors
    /// are handled inside rather than propagated.
    /// </summary>
    T? GetPropertyValue<T>(
        bool handleCommError = true)
        where T : struct;

    bool TryGetPropertyValue<T>(
        out T? retValue,
        bool handleCommError = true);
}
