using Shared.Base.Types;

namespace Client.Tests.Foundation;

public class RetryTimerTests
{
    /// <summary>
    /// The reconnect timer as GatewayLogicFactory sets it up: due at once, then waits that double
    /// from 1 s up to 30 s while attempts keep failing, and 1 s again after a success.
    /// </summary>
    [Fact]
    public void GatewaySleepTimerBacksOffBetweenItsBounds()
    {
        var timer = new RetryTimerIncreasing(1.0, 30.0, RetryTimer.TimerState.Due);
        var now = new Time(100);
        Assert.True(timer.IsDue(now));

        var waits = new List<double>();
        for (var attempt = 0; attempt < 7; attempt++)
        {
            timer.Start(now);
            var wait = 0.0;
            while (!timer.IsDue(now + wait))
            {
                wait += 0.5;
            }
            waits.Add(wait);
            now += wait;
        }
        Assert.Equal([1, 2, 4, 8, 16, 30, 30], waits);

        timer.ResetToDefault();
        Assert.True(timer.IsDue(now));
        timer.Start(now);
        Assert.False(timer.IsDue(now + 0.5));
        Assert.True(timer.IsDue(now + 1));
    }

    [Fact]
    public void PausedIsNeverDueAndExtendPushesTheWaitOut()
    {
        var timer = new RetryTimer(3, RetryTimer.TimerState.Paused);
        Assert.False(timer.IsDue(new Time(1000)));

        timer.Start(new Time(0));
        timer.ExtendInterval(3d);
        Assert.False(timer.IsDue(new Time(5)));
        Assert.True(timer.IsDue(new Time(6)));
        Assert.Equal(RetryTimer.TimerState.Due, timer.State);
    }
}
