/*
 * Smart meter liveness; Dead is 0 and so the default value.
 */
namespace LoadManagementPv.Enums;

public enum SmartMeterState
{
    Dead,
    Alive,
}
