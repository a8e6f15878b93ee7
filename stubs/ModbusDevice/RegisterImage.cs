// Stand-in for the register memory of Modbus field devices (inverters, meters, charge points).
// Holds holding (H) and input (I) registers per unit id, loaded from a plain register-image file.
using System.Globalization;
using System.Text;

namespace ModbusDevice;

/// <summary>
/// Register image: lines "&lt;unit&gt; &lt;H|I&gt; &lt;address&gt; &lt;value...&gt;", '#' starts a comment.
/// Values fill consecutive registers: 123, -2, 0x7FC0 (one register each), f32:230.5, i32:-5, u32:70000
/// (two registers, high word first) and "text" or "text":N (ASCII, two characters per register, high
/// byte first, padded with NUL to N registers).
/// </summary>
public class RegisterImage
{
    private readonly Dictionary<(byte Unit, char Type, ushort Address), ushort> _registers = new();
    private readonly object _lock = new();

    public static RegisterImage Load(string path)
    {
        var image = new RegisterImage();
        var lineNumber = 0;
        foreach (var rawLine in File.ReadLines(path))
        {
            lineNumber++;
            var line = StripComment(rawLine).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            try
            {
                image.Set(line);
            }
            catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
            {
                throw new FormatException($"{path}:{lineNumber}: {e.Message}", e);
            }
        }

        return image;
    }

    /// <summary>
    /// Sets registers from "&lt;unit&gt; &lt;H|I&gt; &lt;address&gt; &lt;value...&gt;" and returns the number written.
    /// </summary>
    public int Set(string line)
    {
        var tokens = Tokenize(line);
        if (tokens.Count < 4)
        {
            throw new FormatException("expected <unit> <H|I> <address> <value...>");
        }

        var unit = (byte)ParseNumber(tokens[0], 0, 255);
        var type = ParseType(tokens[1]);
        var address = (ushort)ParseNumber(tokens[2], 0, ushort.MaxValue);
        var values = tokens.Skip(3).SelectMany(ParseValue).ToArray();
        Write(unit, type, address, values);
        return values.Length;
    }

    public void Write(byte unit, char type, ushort address, IReadOnlyList<ushort> values)
    {
        lock (_lock)
        {
            for (var i = 0; i < values.Count; i++)
            {
                _registers[(unit, type, (ushort)(address + i))] = values[i];
            }
        }
    }

    /// <summary>
    /// Returns null when the first register is not in the image; other missing registers read 0.
    /// </summary>
    public ushort[]? Read(byte unit, char type, ushort address, int count)
    {
        lock (_lock)
        {
            // Only the first address is checked, so a later register missing from the image reads
            // 0. The Modbus specification instead has a device answer exception code 2 when any
            // address in the requested range is invalid.
            if (!_registers.ContainsKey((unit, type, address)))
            {
                return null;
            }

            var values = new ushort[count];
            for (var i = 0; i < count; i++)
            {
                _registers.TryGetValue((unit, type, (ushort)(address + i)), out values[i]);
            }

            return values;
        }
    }

    public bool HasUnit(byte unit)
    {
        lock (_lock)
        {
            return _registers.Keys.Any(key => key.Unit == unit);
        }
    }

    public static char ParseType(string token) => token.ToUpperInvariant() switch
    {
        "H" => 'H',
        "I" => 'I',
        _ => throw new FormatException($"register type '{token}' is not H or I")
    };

    public static long ParseNumber(string token, long min, long max)
    {
        var value = token.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.Parse(token[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : long.Parse(token, NumberStyles.Integer, CultureInfo.InvariantCulture);
        if (value < min || value > max)
        {
            throw new FormatException($"{token} is outside {min}..{max}");
        }

        return value;
    }

    private static IEnumerable<ushort> ParseValue(string token)
    {
        if (token.StartsWith('"'))
        {
            return ParseString(token);
        }

        var colon = token.IndexOf(':');
        if (colon < 0)
        {
            return [(ushort)ParseNumber(token, short.MinValue, ushort.MaxValue)];
        }

        var text = token[(colon + 1)..];
        uint bits = token[..colon].ToLowerInvariant() switch
        {
            "f32" => BitConverter.SingleToUInt32Bits(float.Parse(text, CultureInfo.InvariantCulture)),
            "i32" => (uint)(int)ParseNumber(text, int.MinValue, int.MaxValue),
            "u32" => (uint)ParseNumber(text, 0, uint.MaxValue),
            _ => throw new FormatException($"unknown value type in '{token}'")
        };
        return [(ushort)(bits >> 16), (ushort)bits];
    }

    private static IEnumerable<ushort> ParseString(string token)
    {
        var end = token.LastIndexOf('"');
        if (end == 0)
        {
            throw new FormatException($"unterminated string {token}");
        }

        var bytes = Encoding.ASCII.GetBytes(token[1..end]);
        var registers = (bytes.Length + 1) / 2;
        if (end + 1 < token.Length)
        {
            if (token[end + 1] != ':')
            {
                throw new FormatException($"expected \"text\":N in {token}");
            }

            registers = (int)ParseNumber(token[(end + 2)..], registers, 1000);
        }

        var values = new ushort[registers];
        for (var i = 0; i < bytes.Length; i++)
        {
            values[i / 2] |= (ushort)(i % 2 == 0 ? bytes[i] << 8 : bytes[i]);
        }

        return values;
    }

    private static string StripComment(string line)
    {
        var inString = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
            {
                inString = !inString;
            }
            else if (line[i] == '#' && !inString)
            {
                return line[..i];
            }
        }

        return line;
    }

    /// <summary>
    /// Splits at blanks; a quoted string (with an optional :N after it) stays one token.
    /// </summary>
    private static List<string> Tokenize(string line)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var inString = false;
        foreach (var c in line)
        {
            if (c == '"')
            {
                inString = !inString;
            }

            if (char.IsWhiteSpace(c) && !inString)
            {
                if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }

                continue;
            }

            current.Append(c);
        }

        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }

        return tokens;
    }
}
