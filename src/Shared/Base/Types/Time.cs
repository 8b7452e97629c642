/*
 * Monotonic points in time, in seconds, measured from one static Stopwatch that starts when the
 * type is initialized. Points can be shifted by a TimePassed span, subtracted into a span, and
 * compared.
 */
using System.Diagnostics;

namespace Shared.Base.Types;

/// <summary>
/// A point in time, in seconds since the process started (monotonic).
/// </summary>
public readonly struct Time
{
    private static readonly Stopwatch _sinceStart = Stopwatch.StartNew();

    public Time(double seconds)
    {
        Seconds = seconds;
    }

    public double Seconds { get; }

    public static Time GetTimeInSecondsSinceStart() => new(_sinceStart.Elapsed.TotalSeconds);

    public static Time operator +(Time time, TimePassed passed) => new(time.Seconds + passed.Seconds);

    /// <summary>
    /// The double converts implicitly to TimePassed. For example, 12.5s minus 10s gives a span of
    /// 2.5.
    /// </summary>
    public static TimePassed operator -(Time a, Time b) => a.Seconds - b.Seconds;

    public static bool operator <=(Time a, Time b) => a.Seconds <= b.Seconds;

    public static bool operator >=(Time a, Time b) => a.Seconds >= b.Seconds;

    /// <summary>
    /// Prints at most three decimals. For example, 2.5 seconds prints as "2.5s".
    /// </summary>
    public override string ToString() => $"{Seconds:0.###}s";
}
