using IPelviViaLoaderInterfaces;

namespace CyvaBex;

/// <summary>
/// Turns the raw bus values of the composite DPTs into their value classes; the inverse of their GetKnxValue.
/// </summary>
internal static class KnxValueDecoder
{
    public static DptControl ParseControl(byte value) => new((value & 2) != 0, (value & 1) != 0);

    public static DptControlDimmingBlinds ParseControlDimmingBlinds(byte value) =>
        new((value & 8) != 0, (byte)(value & 7));

    public static DptSceneControl ParseSceneControl(byte value) => new((value & 0x80) != 0, (byte)(value & 0x3F));

    public static DptSceneInfo ParseSceneInfo(byte value) => new((value & 0x40) != 0, (byte)(value & 0x3F));

    public static DptColourRGB ParseRgb(uint value) =>
        new((byte)(value >> 16), (byte)(value >> 8), (byte)value);
}
