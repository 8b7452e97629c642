namespace Shared.Extensions;

public static class ExceptionExtensions
{
    public static string GetMessage(this Exception exception) => throw new NotImplementedException();
}
