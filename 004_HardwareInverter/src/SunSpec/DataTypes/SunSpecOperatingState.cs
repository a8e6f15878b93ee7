/*
 * Operating state codes 1 to 8, with Off as 1.
 */
namespace HardwareInverter.SunSpec.DataTypes;

public enum SunSpecOperatingState : ushort
{
    Off = 1,
    Sleeping = 2,
    Starting = 3,
    Mppt = 4,
    Throttled = 5,
    ShuttingDown = 6,
    Fault = 7,
    Standby = 8
}
