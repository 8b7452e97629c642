namespace Shared.Client.Logic.Exceptions;

using Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// A failure whose <see cref="ErrorMessage"/> is meant for the user. Details, when given, only go
/// into the exception's own message (logs).
/// </summary>
public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message) : this(message, 0)
    {
    }

    public ErrorMessageException(string message, string? details) : base(details == null ? message : $"{message} ({details})")
    {
        ErrorMessage = new ErrorMessage(message);
    }

    public ErrorMessageException(string message, int code) : base(message)
    {
        ErrorMessage = new ErrorMessage(message, code);
    }

    public ErrorMessage ErrorMessage { get; }
}
