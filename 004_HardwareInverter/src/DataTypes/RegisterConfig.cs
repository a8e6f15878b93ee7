/*
 * Describes one register-mapped data point and turns its raw register words into a typed value
 * through an optional decoder.
 */
using HardwareInverter.SunSpec.DataTypes;
using HardwareInverter.Interfaces;

namespace HardwareInverter.DataTypes;

public record RegisterConfig
{
    public ushort Address;
    public ushort Size;

    public RegisterDataType DataType;
    public SunSpecDataName DataName;

    public IRegisterValueDecoder? ValueDecoder;

    public bool TryParsePoint<T>(ushort[] registerValues, out T valResult)
    {
        valResult = default;
        // Without a decoder this returns false and leaves valResult at default; otherwise the
        // decoder also receives this config.
        return ValueDecoder is not null && ValueDecoder.TryParseValue(registerValues, out valResult, this);
    }
}
