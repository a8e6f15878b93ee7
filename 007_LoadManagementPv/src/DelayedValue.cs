/*
 * Holds a value whose changes take effect only after a delay. The delay is counted by a discrete
 * timer that Trigger steps forward. An optional filter chooses which new values wait and which
 * apply at once. The setter and Trigger both lock on the timer, so they can run on different
 * threads.
 */
using Schedulers;

namespace LoadManagementPv;

public class DelayedValue<T>
{
    private readonly IDiscreteTimer _timer;

    private T _delayedValue;
    private T _currentValue;
    private readonly DelayFilter? _filter;

    public DelayedValue(TimeSpan delay, T defaultValue = default(T), DelayFilter? filter = null, IDiscreteTimer? timer = null)
    {
        _timer = timer ?? new DiscreteTimer(LoadManagerPv.DurationBetweenSteps);
        _timer.ExpirationTimeSpan = delay;

        _delayedValue = defaultValue;
        _currentValue = defaultValue;

        _filter = filter;
    }

    public T Value
    {
        get
        {
            lock (_timer)
            {
                return _currentValue;
            }
        }

        set
        {
            lock (_timer)
            {
                // if filter is not set
                if (_filter == null)
                {
                    _delayedValue = value;
                    _timer.Reset();
                    return;
                }

                // Values the filter accepts wait and restart the delay. Rejected values show at
                // once, and are also stored as pending so a later Trigger does not bring back an
                // older value.
                if (_filter(value))
                {
                    _delayedValue = value;
                    _timer.Reset();
                }
                else
                {
                    _currentValue = value;
                    _delayedValue = value;
                }
            }
        }
    }

    public void Trigger()
    {
        lock (_timer)
        {
            _timer.Increment();
            if (_timer.IsExpired())
            {
                // Each set that resets the timer restarts the full wait before this copy happens.
                _currentValue = _delayedValue;
            }
        }
    }

    public delegate bool DelayFilter(T value);
}
