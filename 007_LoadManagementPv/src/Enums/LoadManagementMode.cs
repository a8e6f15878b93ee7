/*
 * Selects dynamic or static load management; Dynamic is 0 and so the default.
 */
namespace LoadManagementPv.Enums;

public enum LoadManagementMode
{
    Dynamic,
    Static,
}
