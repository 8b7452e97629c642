namespace Shared.Base.Types;

public readonly struct TimePassed
{
    public static implicit operator TimePassed(double seconds) => throw new NotImplementedException();
}
