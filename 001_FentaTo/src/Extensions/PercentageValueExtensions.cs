namespace FentaTo.Extensions;

using UnitValues;

/// <summary>
/// Extensions for <see cref="PercentageValue" />.
/// </summary>
public static class PercentageValueExtensions
{
    /// <summary>
    /// This method goes back the way to KNX for CO 5113 relevant for the "measured decline of connected measuring device" (DLM) functionality.
    /// </summary>
    /// <param name="value">The <see cref="PercentageValue" />. Usually sent to EnergyBox.</param>
    /// <returns>The <see cref="byte" /> representing the <see cref="PercentageValue" />, usually sent to KNX.</returns>
    public static byte ToKnxDpt5001(this PercentageValue value)
    {
        // KNX expects 0..255, we have 0..100%
        return (byte)((value.Value * 255) / 100);
    }
}
