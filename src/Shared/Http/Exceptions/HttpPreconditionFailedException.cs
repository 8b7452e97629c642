namespace Shared.Http.Exceptions;

public class HttpPreconditionFailedException : HttpException
{
}
