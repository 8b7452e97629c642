namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Always carries code 0, through the base constructor taking one string.
/// </summary>
public class IOErrorMessageException : ErrorMessageException
{
    public IOErrorMessageException(string message) : base(message)
    {
    }
}
