/*
 * Runs the elapsed handler repeatedly on a dedicated thread. Start launches the thread and blocks
 * up to one second until it signals that it runs; the thread waits the initial delay, then loops
 * calling the handler and waiting the milliseconds it returns. ElapseNow and Stop signal the
 * shared wait condition to cut a wait short, and Stop joins the thread unless called from it.
 */
using System;
using System.Threading;
using log4net;

namespace Schedulers;

/// <summary>
/// SecureTimer creates a thread when started and calls the callback as long as the timer runs.
/// Call Stop to stop a running timer or call Dispose to stop it.
/// </summary>
public class SecureTimer : ISecureTimer
{
    private double _initialWait;
    private ElapsedHandler? _elapsedHandler;

    private Thread? _handlerThread;
    private readonly ISimpleWaitCond _waitHandle;
    private readonly string _name;
    private ILog Logger { get; }

    private readonly ISimpleWaitCond _workerRuns = new SimpleWaitCond();

    private bool _stopped = true;

    public SecureTimer(string name, ISimpleWaitCond? waitHandle = null)
    {
        _name = name.Length > 0 ? name : typeof(SecureTimer).Name;
        Logger = LogManager.GetLogger(_name);
        _waitHandle = waitHandle ?? new SimpleWaitCond();
    }

    public void SetElapsedHandler(ElapsedHandler elapsed) => _elapsedHandler = elapsed;

    private void TimerElapsed()
    {
        _workerRuns.Signal();
        _waitHandle.Wait(_initialWait);
        while (_stopped == false)
        {
            var nextWait = double.NaN;
            try
            {
                nextWait = _elapsedHandler?.Invoke() ?? double.NaN;
                // Negative delays become NaN, so the thread sleeps until signalled.
                if (!double.IsNaN(nextWait) && nextWait < 0)
                    nextWait = double.NaN;
            }
            catch (Exception e)
            {
                Logger.Error("Exception on TimerElapsed", e);
            }

            // After a handler exception nextWait stays NaN, so the loop idles until signalled.
            _waitHandle.Wait(nextWait);
        }
    }

    public void Dispose() => Stop();

    public void ElapseNow() => _waitHandle.Signal();

    public void Start(double nextTimerMs) // ms or double.NaN
    {
        // Zero or negative delays become NaN, so the first call waits for ElapseNow.
        if (nextTimerMs <= 0)
            nextTimerMs = double.NaN;

        if (!_stopped)
        {
            Logger.Error("Timer started already");
            return;
        }

        _stopped = false;
        _initialWait = nextTimerMs;
        _handlerThread = new Thread(TimerElapsed) { Name = _name };
        _handlerThread.Start();
        if (!_workerRuns.Wait(1000))
        {
            Logger.Error("Timer thread wasn't started in time.");
        }
    }

    public void Stop()
    {
        if (_stopped)
            return;

        _stopped = true;
        _waitHandle.Signal();
        // Joining from the timer thread itself, as when the handler calls Stop, would block
        // forever.
        if (Thread.CurrentThread.ManagedThreadId != _handlerThread!.ManagedThreadId)
            _handlerThread.Join();
    }
}
