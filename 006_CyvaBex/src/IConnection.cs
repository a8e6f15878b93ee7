using CyvaBex.Messages;

namespace CyvaBex;

public delegate void RequestReceived(Request request);

public delegate void StatusReceived(StatusMessage status);

/// <summary>
/// The message link to the connector host.
/// </summary>
internal interface IConnection : IDisposable
{
    int ReceivePort { get; }

    event RequestReceived OnRequestReceived;

    event StatusReceived OnStatusReceived;

    void Send(object obj);

    /// <summary>
    /// Sends the request and waits for the response with the same Id.
    /// </summary>
    Response SendAndReceive(Request request);

    void Stop();
}
