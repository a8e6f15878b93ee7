/*
 * Operating state codes: 0 off, 1 on, ushort-backed.
 */
namespace HardwareInverter.SunSpec.DataTypes;

public enum SunSpecDerOperatingState : ushort
{
    Off = 0,
    On = 1
}
