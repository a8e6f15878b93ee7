/*
 * Two-valued error state: Inactive is 0 and the default, Active is 1.
 */
namespace LoadManagementPv.Enums;

public enum ErrorState
{
    Inactive,
    Active,
}
