/*
 * Declares the contracts for schedulers, step-driven timers, thread-backed timers driven by an
 * elapsed handler, and a signalable wait condition.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Schedulers;

/// <summary>
/// SecureTimer waits the returned number of milliseconds before the next call; NaN or a negative
/// value means wait until signalled.
/// </summary>
public delegate double ElapsedHandler();

public interface IScheduler : IDisposable
{
    int ActionTimeoutMs { get; set; }

    void Add(Action action, TimeSpan interval);
    void AddPrio(Action action, TimeSpan interval);
    Task DoOnce(Action action);
    void Start();
    void StartWithDelay(TimeSpan delay);

    void Stop();
}

public interface IDiscreteTimer
{
    TimeSpan ExpirationTimeSpan { get; set; }
    void Reset();
    bool IsExpired();
    TimeSpan ExpiresIn { get; set; }
    void ForceExpired();
    void Increment();
}

public interface ISecureTimer : IDisposable
{
    void SetElapsedHandler(ElapsedHandler elapsed);
    void ElapseNow();
    /// <summary>
    /// nextTimerMs is the delay before the first handler call.
    /// </summary>
    void Start(double nextTimerMs);
    void Stop();
}

public interface ISimpleWaitCond : IDisposable
{
    bool Wait(double timeoutMs);
    void Signal();
    Task<bool> WaitAsync(double timeoutMs, CancellationToken cancellationToken);
}
