namespace Shared.Http;

public static class HttpResponseCode
{
    /// <summary>
    /// True for the answers that reject what the user entered (bad request, unauthorized,
    /// forbidden, unprocessable), rather than the service or the route.
    /// </summary>
    public static bool IsHttpErrorInvalidInput(int statusCode) => statusCode is 400 or 401 or 403 or 422;
}
