/*
 * Maps indexes to values or key-value pairs, with a default value and an entry count.
 */
using System.Collections.Generic;

namespace HardwareInverter.Interfaces;

public interface IBitfieldMapping<TKey, TValue>
    where TValue : struct
{
    TValue? DefaultAssignedValue { get; init; }
    int Count { get; }

    TValue? GetAssignedValue(
        int index);

    KeyValuePair<TKey, TValue>? GetAssignedValuePair(
        int index);
}
