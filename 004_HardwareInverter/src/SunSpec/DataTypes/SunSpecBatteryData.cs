/*
 * Battery charge status and battery state codes as ushort-backed enums; numbering starts at 1 and
 * Fault is 99.
 */
namespace HardwareInverter.SunSpec.DataTypes;

public enum SunSpecBatteryChargeStatus : ushort
{
    Off = 1,
    Empty = 2,
    Discharging = 3,
    Charging = 4,
    Full = 5,
    Holding = 6,
    Testing = 7
}

public enum SunSpecBatteryState : ushort
{
    Disconnected = 1,
    Initializing = 2,
    Connected = 3,
    Standby = 4,
    SocProtection = 5,
    Suspending = 6,
    Fault = 99
}
