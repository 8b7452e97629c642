/*
 * An exception that wraps a failed HTTP call; its message may be null.
 */
namespace Shared.Client.Logic.Components.Controller.Exceptions;

using Shared.Http.Exceptions;

public class RadiusReinitializeException : Exception
{
    /// <summary>
    /// The inner exception comes first here, the reverse of the base constructor's order.
    /// </summary>
    public RadiusReinitializeException(HttpException innerException, string? message) : base(message, innerException)
    {
    }
}
