/*
 * Negates a float and leaves NaN as is. By default any zero, including negative zero, comes back
 * as positive zero.
 */
namespace HardwareInverter.Extensions
{
    public static class FloatExtensions
    {
        public static float InvertValue(this float @this, bool zeroValuePositiveAlways = true)
        {
            if (zeroValuePositiveAlways && @this == 0)
            {
                return 0.0f;
            }
            return !float.IsNaN(@this) ? -@this : @this;
        }
    }
}
