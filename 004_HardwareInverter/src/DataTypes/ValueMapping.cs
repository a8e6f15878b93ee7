/*
 * Looks up a mapped struct value for a key, falling back to a default when the key is absent or no
 * dictionary was given.
 */
using System.Collections.Generic;
using HardwareInverter.Interfaces;

namespace HardwareInverter.DataTypes;

public class ValueMapping<TKey, TValue> : IValueMapping<TKey, TValue>
    where TValue : struct
{
    private readonly Dictionary<TKey, TValue> _valueMappingDictionary;

    public ValueMapping(
        Dictionary<TKey, TValue> valueMappingDictionary,
        TValue defaultAssignedValue)
    {
        _valueMappingDictionary = valueMappingDictionary;
        DefaultAssignedValue = defaultAssignedValue;
    }

    public TValue? DefaultAssignedValue { get; init; }

    public TValue? GetAssignedValue(
        TKey key)
    {
        // With a null dictionary the lookup is skipped and DefaultAssignedValue is returned.
        if (_valueMappingDictionary == null ||
            !_valueMappingDictionary.TryGetValue(
                key,
                out var assignedValue))
            return DefaultAssignedValue;

        return assignedValue;
    }
}
