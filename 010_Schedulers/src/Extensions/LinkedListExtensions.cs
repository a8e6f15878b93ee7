/*
 * Keeps poll items sorted by ascending execution timestamp: the head is taken, rescheduled to now
 * plus its interval and reinserted in order, and TimeToFirstItem gives milliseconds until the head
 * is due.
 */
using System;
using System.Collections.Generic;

namespace Schedulers.Extensions;

public static class LinkedListExtensions
{
    public static void InsertToQueue(this LinkedList<PollItem> @this, PollItem item)
    {
        for (var e = @this.Last; e != null; e = e.Previous)
        {
            // Using <= puts a new item after those with an equal timestamp, so ties keep their
            // insertion order.
            if (e.Value.ExecutionTimeStamp <= item.ExecutionTimeStamp)
            {
                @this.AddAfter(e, item);
                return;
            }
        }

        @this.AddFirst(item);
    }

    public static IActionItem? GetAndReinsertFirst(this LinkedList<PollItem> @this, TimeSpan now)
    {
        var first = @this.First;
        if (first != null)
        {
            var item = first.Value;
            @this.RemoveFirst();
            item.ExecutionTimeStamp = now.Add(item.Interval);
            @this.InsertToQueue(item);
            return item;
        }

        return null;
    }

    public static double TimeToFirstItem(this LinkedList<PollItem> @this, TimeSpan now)
    {
        var first = @this.First;
        if (first == null)
            return double.NaN;
        // An overdue head is clamped to 1 ms, never zero or negative.
        return Math.Max((first.Value.ExecutionTimeStamp - now).TotalMilliseconds, 1);
    }
}
