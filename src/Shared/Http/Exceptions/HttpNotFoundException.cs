/*
 * Passes message, status code and body unchanged to HttpException; no other members.
 */
namespace Shared.Http.Exceptions;

public class HttpNotFoundException : HttpException
{
    public HttpNotFoundException(string message, int statusCode, string body) : base(message, statusCode, body)
    {
    }
}
