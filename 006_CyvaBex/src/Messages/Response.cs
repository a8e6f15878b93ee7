namespace CyvaBex.Messages;

/// <summary>
/// The answer to a <see cref="Request" />, matched by Id.
/// </summary>
public class Response
{
    public string Id { get; set; } = string.Empty;

    public object? Result { get; set; }

    public string? Error { get; set; }

    public bool Valid() => !string.IsNullOrEmpty(Id);
}
