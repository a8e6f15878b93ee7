namespace CyvaBex.Messages;

/// <summary>
/// One-way link status: Hello, HelloAgain, Ping or GoodBye.
/// </summary>
public class StatusMessage
{
    public string MessageType { get; set; } = string.Empty;

    public int Port { get; set; }

    public AppState State { get; set; }

    public bool Valid() => !string.IsNullOrEmpty(MessageType);
}
