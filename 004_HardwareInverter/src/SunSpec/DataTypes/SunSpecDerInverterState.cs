/*
 * Inverter state codes 0 to 7 as a ushort enum.
 */
namespace HardwareInverter.SunSpec.DataTypes;

public enum SunSpecDerInverterState : ushort
{
    Off = 0,
    Sleeping = 1,
    Starting = 2,
    Running = 3,
    Throttled = 4,
    ShuttingDown = 5,
    Fault = 6,
    Standby = 7
}
