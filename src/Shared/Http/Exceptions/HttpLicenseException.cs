/*
 * An HttpException subtype callers can catch separately; it adds no members.
 */
namespace Shared.Http.Exceptions;

public class HttpLicenseException : HttpException
{
    public HttpLicenseException(string message, int statusCode, string body) : base(message, statusCode, body)
    {
    }
}
