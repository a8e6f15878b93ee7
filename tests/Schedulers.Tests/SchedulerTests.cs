/*
 * Tests a named Scheduler's timing and ordering. The first runs two periodic actions for about
 * half a second and counts their runs. The second queues a regular, a prio and a one-shot action
 * and checks the order they ran in.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Schedulers;

namespace Schedulers.Tests;

public class SchedulerTests
{
    [Fact]
    public void RunsEachActionAtItsIntervalAndKeepsRunningWhenOneThrows()
    {
        var runs = new ConcurrentQueue<(string Name, long Ms)>();
        var watch = Stopwatch.StartNew();
        using var scheduler = new Scheduler("test");
        scheduler.Add(() => runs.Enqueue(("fast", watch.ElapsedMilliseconds)), TimeSpan.FromMilliseconds(50));
        scheduler.Add(() => { runs.Enqueue(("failing", watch.ElapsedMilliseconds)); throw new InvalidOperationException(); },
            TimeSpan.FromMilliseconds(100));
        scheduler.Start();
        Thread.Sleep(520);
        scheduler.Stop();

        var fast = runs.Count(r => r.Name == "fast");
        var failing = runs.Count(r => r.Name == "failing");
        // Over 520 ms, intervals of 50 ms and 100 ms give about 10 and 5 runs, and the ranges
        // leave room for timing drift. Failing runs reaching 3 shows that a throwing action stays
        // scheduled.
        Assert.InRange(fast, 6, 12);
        Assert.InRange(failing, 3, 6);
    }

    [Fact]
    public async Task PrioAndOneShotActionsRunBeforeDueRegularActions()
    {
        var order = new ConcurrentQueue<string>();
        using var scheduler = new Scheduler("test");
        // Hour-long intervals let each periodic action run only once here, so the recorded order
        // reflects priority alone.
        scheduler.Add(() => order.Enqueue("regular"), TimeSpan.FromHours(1));
        scheduler.AddPrio(() => order.Enqueue("prio"), TimeSpan.FromHours(1));
        var once = scheduler.DoOnce(() => order.Enqueue("once"));
        scheduler.Start();
        await once.WaitAsync(TimeSpan.FromSeconds(2));
        // The task from DoOnce completes before the prio and regular actions run, so this pause
        // gives them time to finish.
        Thread.Sleep(100);

        Assert.Equal(new[] { "once", "prio", "regular" }, order);
        // The task returned by DoOnce carries the action's exception out to the awaiting caller.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            scheduler.DoOnce(() => throw new ArgumentException()).WaitAsync(TimeSpan.FromSeconds(2)));
    }
}
