namespace Shared.Http.Exceptions;

public class HttpLicenseException : HttpException
{
}
