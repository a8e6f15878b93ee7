using System;

namespace Schedulers;

public interface IActionItem
{
    Action Action { get; }
}

/// <summary>
/// An action the scheduler runs every Interval; ExecutionTimeStamp is its next due time.
/// </summary>
public class PollItem : IActionItem
{
    public PollItem(Action action, TimeSpan interval, TimeSpan executionTimeStamp)
    {
        Action = action;
        Interval = interval;
        ExecutionTimeStamp = executionTimeStamp;
    }

    public Action Action { get; }

    public TimeSpan Interval { get; }

    public TimeSpan ExecutionTimeStamp { get; set; }
}
