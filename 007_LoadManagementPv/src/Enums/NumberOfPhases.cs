/*
 * Phase count in which each member's value equals its number of phases, 1 to 3.
 */
namespace LoadManagementPv.Enums;

public enum NumberOfPhases
{
    P1 = 1,
    P2 = 2,
    P3 = 3,
}
