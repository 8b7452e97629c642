/*
 * Passes message, status code and body to HttpException; it adds no other members.
 */
namespace Shared.Http.Exceptions;

public class HttpInternalServerException : HttpException
{
    public HttpInternalServerException(string message, int statusCode, string body) : base(message, statusCode, body)
    {
    }
}
