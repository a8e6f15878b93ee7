using System;

namespace Schedulers;

/// <summary>
/// DiscreteTimer runs in context of a caller by calling <see cref="Increment" /> manually with a predefined step defined by <c>StepTime</c>.
/// </summary>
public class DiscreteTimer : IDiscreteTimer
{
    private readonly TimeSpan _stepTime;
    private TimeSpan _currentTimestamp = TimeSpan.Zero;

    public DiscreteTimer(TimeSpan stepTime)
    {
        _stepTime = stepTime;
    }

    public TimeSpan ExpirationTimeSpan { get; set; }

    public void Reset() => _currentTimestamp = TimeSpan.Zero;
    
    /// <summary>
    /// Sets the timestamp one step past expiration, because IsExpired uses a strict greater-than
    /// and equality alone would not count as expired.
    /// </summary>
    public void ForceExpired() => _currentTimestamp = ExpirationTimeSpan + _stepTime;
    
    public bool IsExpired() => _currentTimestamp > ExpirationTimeSpan;
    
    public TimeSpan ExpiresIn
    {
        get => ExpirationTimeSpan - _currentTimestamp;
        // Setting ExpiresIn moves the current timestamp, not the expiration; with expiration 10s,
        // ExpiresIn = 4s puts the timestamp at 6s.
        set => _currentTimestamp = ExpirationTimeSpan - value;
    }

    public void Increment() => _currentTimestamp += _stepTime;
}
