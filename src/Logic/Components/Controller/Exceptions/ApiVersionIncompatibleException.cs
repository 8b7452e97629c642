/*
 * An exception that carries only a message and the exception that caused it.
 */
namespace Shared.Client.Logic.Components.Controller.Exceptions;

public class ApiVersionIncompatibleException : Exception
{
    public ApiVersionIncompatibleException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
