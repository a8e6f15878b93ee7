/*
 * Maps a key to a struct value with a nullable default.
 */
namespace HardwareInverter.Interfaces;

public interface IValueMapping<in TKey, TValue>
    where TValue : struct
{
    TValue? DefaultAssignedValue { get; init; }

    TValue? GetAssignedValue(
        TKey key);
}
