/*
 * Keeps periodic actions in two lists and one-shot actions in a queue, all behind one lock, and
 * runs them from the timer's elapsed handler. Add, AddPrio and DoOnce enqueue under the lock and
 * then call ElapseNow so the handler picks the work up. The handler takes one item under the lock,
 * releases it, runs the action, and repeats until nothing is due. It then returns the shortest
 * wait to the next periodic item. Callers of DoOnce learn the outcome through the returned task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using log4net;
using Schedulers.Extensions;

namespace Schedulers;

/// <summary>
/// Runs periodic actions on one SecureTimer thread, prio actions before the others and one-shot
/// actions before both. An action that throws is logged and keeps its place in the queue.
/// </summary>
public class Scheduler : IScheduler
{
    /// <summary>
    /// Guards the three collections only; actions run outside it, so a slow action does not block
    /// Add or DoOnce on other threads.
    /// </summary>
    private readonly object _lock = new();
    private readonly LinkedList<PollItem> _queue = new();
    private readonly LinkedList<PollItem> _prioQueue = new();
    /// <summary>
    /// Each one-shot action carries the completion source that its caller's task waits on.
    /// </summary>
    private readonly Queue<(Action Action, TaskCompletionSource Done)> _once = new();
    private readonly ISecureTimer _timer;
    private readonly ITimeStampSource _clock;
    private readonly string _name;
    private ILog Logger { get; }

    /// <summary>
    /// An action that runs longer is logged as a warning; 0 turns the check off.
    /// </summary>
    public int ActionTimeoutMs { get; set; }

    public Scheduler(string name, ISecureTimer? timer = null, ITimeStampSource? clock = null)
    {
        _name = name;
        Logger = LogManager.GetLogger(name);
        _clock = clock ?? new TimeStampStopwatch();
        _timer = timer ?? new SecureTimer(name);
        // The timer calls OnElapsed and receives a wait in milliseconds from it.
        _timer.SetElapsedHandler(OnElapsed);
    }

    public void Add(Action action, TimeSpan interval) => Add(_queue, action, interval);

    public void AddPrio(Action action, TimeSpan interval) => Add(_prioQueue, action, interval);

    private void Add(LinkedList<PollItem> queue, Action action, TimeSpan interval)
    {
        // A new action is due at once; later runs follow its interval.
        lock (_lock)
            queue.InsertToQueue(new PollItem(action, interval, _clock.GetTimeStamp()));
        // ElapseNow is called outside the lock, so the handler can take the lock itself.
        _timer.ElapseNow();
    }

    public Task DoOnce(Action action)
    {
        // Continuations of the caller's await are not run inline inside SetResult, so they cannot
        // hold up the timer thread's loop.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
            _once.Enqueue((action, done));
        _timer.ElapseNow();
        return done.Task;
    }

    public void Start() => _timer.Start(1);

    /// <summary>
    /// A zero or negative delay becomes 1 ms; for example, TimeSpan.Zero starts the timer after 1
    /// ms.
    /// </summary>
    public void StartWithDelay(TimeSpan delay) => _timer.Start(Math.Max(delay.TotalMilliseconds, 1));

    public void Stop() => _timer.Stop();

    public void Dispose()
    {
        _timer.Dispose();
        _clock.Dispose();
    }

    /// <summary>
    /// Keeps running work until nothing is due, so several due items are handled in one timer tick.
    /// </summary>
    private double OnElapsed()
    {
        while (true)
        {
            (Action Action, TaskCompletionSource Done) once = default;
            IActionItem? item = null;
            lock (_lock)
            {
                var now = _clock.GetTimeStamp();
                // One-shot actions are taken before either list is looked at.
                if (!_once.TryDequeue(out once))
                {
                    // Only the first item of each list is checked, so each list must stay ordered
                    // by due time. A due prio item wins over a due normal item, whichever is
                    // older.
                    var due = IsDue(_prioQueue, now) ? _prioQueue : IsDue(_queue, now) ? _queue : null;
                    if (due == null)
                        return Earliest(_prioQueue.TimeToFirstItem(now), _queue.TimeToFirstItem(now));
                    item = due.GetAndReinsertFirst(now);
                }
            }

            if (item != null)
            {
                Run(item.Action);
                continue;
            }

            var error = Run(once.Action);
            if (error == null)
                once.Done.SetResult();
            else
                once.Done.SetException(error);
        }
    }

    /// <summary>
    /// Returns the exception instead of rethrowing it, so the loop goes on and a one-shot caller's
    /// task can fault with it.
    /// </summary>
    private Exception? Run(Action action)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            action();
            return null;
        }
        catch (Exception e)
        {
            Logger.Error($"{_name}: action {action.Method.Name} failed", e);
            return e;
        }
        finally
        {
            // The check sits in finally, so actions that throw after a long run are also reported.
            // The duration must strictly exceed the limit.
            if (ActionTimeoutMs > 0 && watch.ElapsedMilliseconds > ActionTimeoutMs)
                Logger.Warn($"{_name}: action {action.Method.Name} took {watch.ElapsedMilliseconds} ms, more than {ActionTimeoutMs} ms");
        }
    }

    private static bool IsDue(LinkedList<PollItem> queue, TimeSpan now) =>
        queue.First != null && queue.First.Value.ExecutionTimeStamp <= now;

    /// <summary>
    /// NaN marks a list with no wait. For example, (NaN, 250) gives 250, (400, 250) gives 250, and
    /// (NaN, NaN) gives NaN.
    /// </summary>
    private static double Earliest(double a, double b) => double.IsNaN(a) ? b : double.IsNaN(b) ? a : Math.Min(a, b);
}
