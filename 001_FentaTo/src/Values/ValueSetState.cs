/*
 * Outcome of setting a value: Undefined, ChangedInternal, ChangedKnx or Unchanged.
 */
namespace FentaTo.Values;

public enum ValueSetState
{
    Undefined,
    ChangedInternal,
    ChangedKnx,
    Unchanged
}
