namespace Shared.Http.Exceptions;

/// <summary>
/// An HTTP response with an error status; Body is the response text.
/// </summary>
public class HttpException : Exception
{
    public HttpException(string message, int statusCode, string body) : base(message)
    {
        StatusCode = statusCode;
        Body = body;
    }

    public int StatusCode { get; }

    public string Body { get; }
}
