namespace HardwareInverter.SunSpec;

/// <summary>
/// Register layout constants of the SunSpec discovery: "SunS" at the start address, then a chain
/// of model headers (id, length) that ends with id 0xFFFF.
/// </summary>
public static class SunSpecConstants
{
    public const string SunSIdentifier = "SunS";
    public const ushort SunSIdentifierAddressLength = 2;
    public const ushort CommonModelHeaderLength = 2;
    public const ushort MODEL_ID_COMMON = 1;
    public const ushort MODEL_ID_END = 0xFFFF;
}
