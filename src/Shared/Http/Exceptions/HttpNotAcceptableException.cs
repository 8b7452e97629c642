/*
 * Passes message, status code and body to HttpException; adds nothing else.
 */
namespace Shared.Http.Exceptions;

public class HttpNotAcceptableException : HttpException
{
    public HttpNotAcceptableException(string message, int statusCode, string body) : base(message, statusCode, body)
    {
    }
}
