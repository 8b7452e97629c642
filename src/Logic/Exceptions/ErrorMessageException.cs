namespace Shared.Client.Logic.Exceptions;

using Shared.Client.Logic.Components.Ui.Types;

public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message) : base(message)
    {
    }

    public ErrorMessageException(string message, string? details) : base(message)
    {
    }

    public ErrorMessageException(string message, int code) : base(message)
    {
    }

    public ErrorMessage ErrorMessage { get; set; }
}
