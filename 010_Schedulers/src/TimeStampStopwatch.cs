using System;
using System.Diagnostics;

namespace Schedulers;

/// <summary>
/// Time stamps from a monotonic stopwatch started at construction.
/// </summary>
public sealed class TimeStampStopwatch : ITimeStampSource
{
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    public TimeSpan GetTimeStamp() => _stopwatch.Elapsed;

    public void Dispose() => _stopwatch.Stop();
}
