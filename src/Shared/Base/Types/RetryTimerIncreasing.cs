namespace Shared.Base.Types;

public class RetryTimerIncreasing : RetryTimer
{
    public RetryTimerIncreasing(double minIntervalSeconds = 0, double maxIntervalSeconds = 0, RetryTimer.TimerState initialState = RetryTimer.TimerState.Idle) : base(default!, initialState)
    {
    }
}
