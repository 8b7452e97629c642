namespace Shared.Extensions;

public static class ExceptionExtensions
{
    /// <summary>
    /// The message of the exception followed by those of its inner exceptions.
    /// </summary>
    public static string GetMessage(this Exception exception) =>
        exception.InnerException == null ? exception.Message : $"{exception.Message} ({exception.InnerException.GetMessage()})";
}
