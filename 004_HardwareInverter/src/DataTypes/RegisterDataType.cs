/*
 * Lists register value encodings: integers, floats, strings, bitfields, enums and composites.
 */
namespace HardwareInverter.DataTypes;

public enum RegisterDataType
{
    None,
    Int16,
    Int32,
    Uint16,
    Uint32,
    Float32,
    Double,
    String,
    Bitfield16,
    Bitfield32,
    Enum16,
    Complex,
    Block,
    Group
}
