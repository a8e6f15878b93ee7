namespace HardwareInverter;

/// <summary>
/// SunSpec specific setup data.
/// </summary>
public class InverterInitSunSpecData
{
    /// <summary>
    /// Gets or sets the Sunspec start register.
    /// </summary>
    /// <value>
    /// The sun spec start register.
    /// </value>
    public ushort SunSpecStartRegister { get; init; }

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
        => $"SunSpec start register: {NullOrString(SunSpecStartRegister)}";

    /// <summary>
    /// A boxed ushort is never null, so the "&lt;null&gt;" branch does not apply to
    /// SunSpecStartRegister.
    /// </summary>
    private static string NullOrString(object? nullable, bool asHex = false)
        => nullable == null
            ? "<null>"
            : asHex
                ? $"{nullable:X}"
                : $"{nullable}";
}
