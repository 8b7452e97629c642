namespace Shared.Base.Types;

/// <summary>
/// Paces retries. Idle (not started) and Due are due; Running becomes Due once its interval has
/// passed since <see cref="Start"/>; Paused is never due until the state is changed or reset.
/// </summary>
public class RetryTimer
{
    public enum TimerState
    {
        Idle,
        Running,
        Due,
        Paused,
    }

    private Time _dueAt;

    public RetryTimer(double intervalSeconds, RetryTimer.TimerState initialState = RetryTimer.TimerState.Idle)
    {
        Interval = intervalSeconds;
        State = initialState;
    }

    public RetryTimer.TimerState State { get; set; }

    /// <summary>
    /// The wait, in seconds, of the next <see cref="Start"/>.
    /// </summary>
    public double Interval { get; protected set; }

    public bool IsDue(Time currentTime)
    {
        if (State == TimerState.Running && currentTime >= _dueAt)
        {
            State = TimerState.Due;
        }

        return State is TimerState.Idle or TimerState.Due;
    }

    public virtual void Start(Time currentTime)
    {
        _dueAt = currentTime + Interval;
        State = TimerState.Running;
    }

    public virtual void ResetToDefault()
    {
        State = TimerState.Idle;
    }

    /// <summary>
    /// Pushes the end of the running wait further out.
    /// </summary>
    public void ExtendInterval(TimePassed extraSeconds)
    {
        _dueAt += extraSeconds;
    }
}
