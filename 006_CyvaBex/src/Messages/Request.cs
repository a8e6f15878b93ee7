namespace CyvaBex.Messages;

/// <summary>
/// A call to the other side, answered by a <see cref="Response" /> with the same Id.
/// </summary>
public class Request
{
    public string Id { get; set; } = string.Empty;

    public string Method { get; set; } = string.Empty;

    public Parameter[] ParameterList { get; set; } = null!;

    public bool Valid() => !string.IsNullOrEmpty(Id) && !string.IsNullOrEmpty(Method);
}
