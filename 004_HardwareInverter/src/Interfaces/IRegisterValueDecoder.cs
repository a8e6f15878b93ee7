/*
 * Decodes register words into a typed value, optionally guided by a register config.
 */
using HardwareInverter.DataTypes;

namespace HardwareInverter.Interfaces;

public interface IRegisterValueDecoder
{
    ushort[] InvalidRegisterValue { get; init; }

    bool TryParseValue<T>(
        ushort[] registerValues,
        out T retValue,
        RegisterConfig? pointConfig = null);
}
