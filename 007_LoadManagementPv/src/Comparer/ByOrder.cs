/*
 * Sorts electrical consumers ascending by Order; null sorts before any non-null consumer, and two
 * nulls compare as equal.
 */
namespace LoadManagementPv.Comparer;

using Interfaces;

internal class ByOrder : IComparer<IElectricalConsumer>
{
    public int Compare(IElectricalConsumer? x, IElectricalConsumer? y)
    {
        return x switch
        {
            null when y is null => 0,
            null => -1,
            _ => y is null ? 1 : x.Order.CompareTo(y.Order),
        };
    }
}
