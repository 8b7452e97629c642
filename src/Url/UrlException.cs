namespace Shared.Client.Url;

public class UrlException : Exception
{
    public string UserFriendlyError { get; set; }
}
