namespace Shared.Base.Types;

public readonly struct Time
{
    public static Time GetTimeInSecondsSinceStart() => throw new NotImplementedException();
}
