namespace Shared.Base.Types;

/// <summary>
/// A retry timer whose wait doubles with each start that follows a start without a reset in
/// between, from the minimum up to the maximum. A reset goes back to the minimum.
/// </summary>
public class RetryTimerIncreasing : RetryTimer
{
    private readonly double _minIntervalSeconds;
    private readonly double _maxIntervalSeconds;
    private bool _retrying;

    public RetryTimerIncreasing(double minIntervalSeconds = 1, double maxIntervalSeconds = 60, RetryTimer.TimerState initialState = RetryTimer.TimerState.Idle)
        : base(minIntervalSeconds, initialState)
    {
        _minIntervalSeconds = minIntervalSeconds;
        _maxIntervalSeconds = Math.Max(minIntervalSeconds, maxIntervalSeconds);
    }

    public override void Start(Time currentTime)
    {
        Interval = _retrying ? Math.Min(Interval * 2, _maxIntervalSeconds) : _minIntervalSeconds;
        _retrying = true;
        base.Start(currentTime);
    }

    public override void ResetToDefault()
    {
        _retrying = false;
        Interval = _minIntervalSeconds;
        base.ResetToDefault();
    }
}
