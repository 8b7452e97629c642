namespace Shared.Base.Types;

public class RetryTimer
{
    public enum TimerState
    {
        Idle,
        Running,
        Due,
        Paused,
    }

    public RetryTimer(double intervalSeconds, RetryTimer.TimerState initialState = RetryTimer.TimerState.Idle)
    {
    }

    public RetryTimer.TimerState State { get; set; }

    public bool IsDue(Time currentTime) => throw new NotImplementedException();

    public void Start(Time currentTime) => throw new NotImplementedException();

    public void ResetToDefault() => throw new NotImplementedException();

    public void ExtendInterval(TimePassed extraSeconds) => throw new NotImplementedException();
}
