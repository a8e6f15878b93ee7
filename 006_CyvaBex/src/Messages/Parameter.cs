namespace CyvaBex.Messages;

/// <summary>
/// One typed argument of a <see cref="Request" />; Type is the wire type name (see Helper.SystemType2TypeName).
/// </summary>
public class Parameter
{
    public string Type { get; set; } = string.Empty;

    public object Value { get; set; } = null!;
}
