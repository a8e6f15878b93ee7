/*
 * Two-state flag telling whether boost is active or inactive.
 */
namespace FentaTo.Events;

public enum BoostState
{
    Inactive,
    Active
}
