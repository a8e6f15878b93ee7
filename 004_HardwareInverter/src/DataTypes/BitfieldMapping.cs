/*
 * Looks up a value by position in an ordered list of key/value pairs, and falls back to a default
 * value once the position runs past the end of the list.
 */
using HardwareInverter.Interfaces;
using System.Collections.Generic;

#nullable enable
namespace HardwareInverter.DataTypes
{
    public class BitfieldMapping<TKey, TValue> : IBitfieldMapping<TKey, TValue> where TValue : struct
    {
        public TValue? DefaultAssignedValue { get; init; }
        private readonly List<KeyValuePair<TKey, TValue>> _prioritizedValuePairs;
        public int Count => _prioritizedValuePairs.Count;
        public BitfieldMapping(List<KeyValuePair<TKey, TValue>>? prioritizedValuePairs, TValue defaultAssignedValue)
        {
            // A null list becomes an empty one, so Count is 0 and every lookup returns the default
            // value or null.
            _prioritizedValuePairs = prioritizedValuePairs ?? new();
            DefaultAssignedValue = defaultAssignedValue;
        }

        public TValue? GetAssignedValue(int index)
        {
            return index >= _prioritizedValuePairs.Count ? DefaultAssignedValue : _prioritizedValuePairs[index].Value;
        }

        public KeyValuePair<TKey, TValue>? GetAssignedValuePair(int index)
        {
            // Past the end this gives null, not a pair built from the default value, so callers
            // can tell a real entry from the fallback.
            return index >= _prioritizedValuePairs.Count ? null : _prioritizedValuePairs[index];
        }
    }
}
