using log4net;

namespace FentaTo.Values;

/// <summary>
/// Helper for value comparison and calculation.
/// </summary>
internal class ValueHelper
{
    /// <summary>
    /// The logging service.
    /// </summary>
    private static readonly ILog Logger =
    LogManager.GetLogger(typeof(ValueHelper).FullName);

    /// <summary>
    /// Check if newValue is threshold higher than oldValue.
    /// </summary>
    /// <typeparam name="T">Type of both values.</typeparam>
    /// <param name="currentValue">old value.</param>
    /// <param name="newValue">New value.</param>
    /// <param name="threshold">Threshold value.</param>
    /// <returns>True if newValue is threshold higher than currentValue else false.</returns>
    public bool GenericThresholdCheck<T>(T currentValue, T newValue, T threshold)
    {
        try
        {
            // Value-type arguments are never null. This branch can only be reached through a
            // nullable or reference T.
            if (currentValue == null || newValue == null || threshold == null)
            {
                // should not happen here: only if someone calls me with null
                Logger.Debug($"GenericThresholdCheck: null value returns true (currentVal={currentValue}, newVal={newValue}, tHold={threshold} ");
                return true;
            }

            // Subtracting the smaller value from the larger gives the absolute difference without
            // a negative intermediate, which matters for the unsigned types.
            if (Comparer<T>.Default.Compare(newValue, currentValue) > 0)
            {
                // newValue greater than currentValue.
                return Comparer<T>.Default.Compare(SubtractCalculation(newValue, currentValue), threshold) > 0;
            }
            else
            {
                // currentValue greater than newValue.
                return Comparer<T>.Default.Compare(SubtractCalculation(currentValue, newValue), threshold) > 0;
            }
        }
        catch (Exception ex)
        {
            Logger.Fatal("GenericThresholdCheck: exception " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Subtract calculation of type T.
    /// </summary>
    /// <typeparam name="T">Type of both values.</typeparam>
    /// <param name="a">First value.</param>
    /// <param name="b">Second value.</param>
    /// <returns>Calculated value.</returns>
    private T SubtractCalculation<T>(T a, T b)
    {
        // usual numerics
        if (typeof(T) == typeof(byte))
        {
            // Byte and ushort arithmetic promotes to int, so the result is cast back to the
            // original type.
            return (T)(object)(byte)((byte)(object)a - (byte)(object)b);
        }
        else if (typeof(T) == typeof(int))
        {
            return (T)(object)((int)(object)a - (int)(object)b);
        }
        else if (typeof(T) == typeof(uint))
        {
            return (T)(object)((uint)(object)a - (uint)(object)b);
        }
        else if (typeof(T) == typeof(ushort))
        {
            return (T)(object)(ushort)((ushort)(object)a - (ushort)(object)b);
        }
        else if (typeof(T) == typeof(double))
        {
            return (T)(object)((double)(object)a - (double)(object)b);
        }
        else
        {
            Logger.Error("GenericThresholdCheck: unsupported type " + typeof(T).Name + ".");
            // For an unsupported T the boxed int 0 cannot unbox to T, so the cast throws.
            // GenericThresholdCheck then logs it and rethrows.
            return (T)(object)0; // put 0 to make this a valid case
        }
    }
}
