/*
 * Parses raw register words into a property block, reporting success as bool.
 */
using HardwareInverter.DataTypes;

namespace HardwareInverter.Decoder.Parser;

public interface IRegisterDataParser
{
    bool ParsePropertyBlockData(
        ushort[] registerValues,
        out PropertyBlockData propertyBlockData);
}
