namespace Shared.Http.Exceptions;

public class HttpInternalServerException : HttpException
{
}
