namespace Shared.Http.Exceptions;

public class HttpException : Exception
{
    public int StatusCode { get; set; }

    public string Body { get; set; }
}
