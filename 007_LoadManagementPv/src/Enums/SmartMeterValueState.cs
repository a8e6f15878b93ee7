/*
 * Whether a set of smart meter values is incomplete (0, the default) or complete.
 */
namespace LoadManagementPv.Enums;

public enum SmartMeterValueState
{
    Incomplete,
    Complete,
}
