/*
 * Names the three battery modes, with fixed values 0 to 2.
 */
namespace LoadManagementPv.Enums;

public enum BatteryMode
{
    UseOnlyPv = 0,
    UsePvAndBattery = 1,
    NoBatteryAvailable = 2,
}
