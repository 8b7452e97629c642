/*
 * An HttpException subtype for separate catching; it carries no extra state.
 */
namespace Shared.Http.Exceptions;

public class HttpNotAllowedException : HttpException
{
    public HttpNotAllowedException(string message, int statusCode, string body) : base(message, statusCode, body)
    {
    }
}
