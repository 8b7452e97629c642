namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Keeps the underlying failure as the inner exception.
/// </summary>
public class ApiVersionIncompatibleException : Exception
{
    public ApiVersionIncompatibleException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
