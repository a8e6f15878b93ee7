/*
 * Whether an overcurrent condition is inactive (0, the default) or active (1).
 */
namespace LoadManagementPv.Enums;

public enum OvercurrentState
{
    Inactive,
    Active,
}
