namespace FentaTo.Extensions;

using LoadManagementPv.Enums;

/// <summary>
/// Class with extensions methods for ExtendedChargingMode.
/// </summary>
public static class ChargingModeExtensions
{
    /// <summary>
    /// Puts a byte received from the KNX bus in the
    /// offset required for specifying a single ExtendedChargingMode.
    /// </summary>
    /// <param name="thisValueFromKnx">the byte received from the KNX bus in lines 0 to 4.</param>
    /// <returns>A single ExtendedChargingMode as represented by types (1 = type0 etc.).</returns>
    public static ChargingMode FromKnxValue(this byte thisValueFromKnx) => (ChargingMode)(1 << thisValueFromKnx);

    /// <summary>
    /// Converts single ExtendedChargingMode beck to byte value for KNX.
    /// </summary>
    /// <param name="this">the byte received from KNX in lines 0 to 4.</param>
    /// <returns>A single ExtendedChargingMode as represented by types (1 = type0, 2 = type1 etc).</returns>
    public static byte ToKnxValue(this ChargingMode @this)
    {
        // The shift and the bit test run on uint, so the loop covers bits 0 to 31.
        const byte highestLine = 31; // we need to use uint to cover lines 0 to 31
        for (byte line = 0; line <= highestLine; line++)
        {
            // This returns the index of the lowest set bit. For example, 4 gives 2, which reverses
            // FromKnxValue(2) = 1 << 2.
            if (((((uint)@this) >> line) & 1) == 1)
            {
                return line;
            }
        }

        // A mode with no bit set maps to 0, the same result as bit 0.
        return 0;
    }
}
