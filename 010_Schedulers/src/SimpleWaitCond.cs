/*
 * Wraps an auto-reset event: Signal releases one waiter or, with none waiting, lets the next wait
 * return at once; a NaN timeout waits without limit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Schedulers;

public class SimpleWaitCond : ISimpleWaitCond, IDisposable
{
    private readonly EventWaitHandle _ewh = new(false, EventResetMode.AutoReset);

    public async Task<bool> WaitAsync(double timeoutMs, CancellationToken cancellationToken)
    {
        RegisteredWaitHandle? registeredHandle = null;
        CancellationTokenRegistration tokenRegistration = default;
        try
        {
            var tcs = new TaskCompletionSource<bool>();
            // The pool callback completes the task with true on signal and false on timeout; the
            // final true registers a single callback only.
            registeredHandle = ThreadPool.RegisterWaitForSingleObject(
                _ewh,
                (state, timedOut) => ((TaskCompletionSource<bool>) state!).TrySetResult(!timedOut),
                tcs,
                double.IsNaN(timeoutMs) ? Timeout.Infinite : (int) timeoutMs,
                true);
            // Cancellation makes the awaited task throw OperationCanceledException.
            tokenRegistration = cancellationToken.Register(
                state => ((TaskCompletionSource<bool>) state!).TrySetCanceled(),
                tcs);
            return await tcs.Task;
        }
        finally
        {
            // Unregistering stops the pool wait, so after a cancellation it cannot consume a later
            // signal meant for another waiter.
            registeredHandle?.Unregister(null);
            tokenRegistration.Dispose();
        }
    }

    public bool Wait(double timeoutMs) =>
        double.IsNaN(timeoutMs) ? _ewh.WaitOne() : _ewh.WaitOne((int) timeoutMs);

    public void Signal() => _ewh.Set();

    public void Dispose() => _ewh.Dispose();
}
