namespace Shared.Http;

public static class HttpResponseCode
{
    public static bool IsHttpErrorInvalidInput(int statusCode) => throw new NotImplementedException();
}
