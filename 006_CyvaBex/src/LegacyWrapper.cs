using IPelviViaLoaderInterfaces;

namespace CyvaBex;

/// <summary>
/// Lets an app built against the first interface, <see cref="IPelviVia" />, run as an <see cref="IPelviViaV2" />;
/// the request counters are dropped.
/// </summary>
internal class LegacyWrapper : IPelviViaV2
{
    private readonly IPelviVia _app;

    public LegacyWrapper(IPelviVia app)
    {
        _app = app;
    }

    public void Init(IPelviViaConnector pelviViaConn) => _app.Init(pelviViaConn);

    public void Run() => _app.Run();

    public void Exit() => _app.Exit();

    public object GetValue(uint coId, uint reqCounter) => _app.GetValue(coId);

    public void OnValueReceived(uint coId, object value, uint reqCounter) => _app.OnValueReceived(coId, value);
}
