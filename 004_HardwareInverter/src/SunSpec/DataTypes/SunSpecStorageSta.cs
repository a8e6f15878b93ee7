/*
 * Storage status codes: 0 ok, 1 warning, 2 error.
 */
namespace HardwareInverter.SunSpec.DataTypes;

public enum SunSpecStorageSta : ushort
{
    Ok = 0,
    Warning = 1,
    Error = 2
}
