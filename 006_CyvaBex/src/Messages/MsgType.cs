namespace CyvaBex.Messages;

/// <summary>
/// Kind of a datagram, sent as its first character: one decimal digit before the JSON.
/// </summary>
public enum MsgType
{
    None = 0,
    Request = 1,
    Response = 2,
    Status = 3
}
