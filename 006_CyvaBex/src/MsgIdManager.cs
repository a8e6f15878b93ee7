namespace CyvaBex;

/// <summary>
/// Hands out unique request ids "CyvaBex_&lt;n&gt;"; safe to call from any thread.
/// </summary>
internal class MsgIdManager
{
    private long _lastId;

    public string NextId() => "CyvaBex_" + Interlocked.Increment(ref _lastId);
}
