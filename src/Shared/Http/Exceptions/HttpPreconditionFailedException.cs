/*
 * An HttpException subtype that callers can catch on its own; it adds no members.
 */
namespace Shared.Http.Exceptions;

public class HttpPreconditionFailedException : HttpException
{
    public HttpPreconditionFailedException(string message, int statusCode, string body) : base(message, statusCode, body)
    {
    }
}
