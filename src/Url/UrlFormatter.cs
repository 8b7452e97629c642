namespace Shared.Client.Url;

using Shared.Client.Logic.Provider.Contracts;

public static class UrlFormatter
{
    public static Uri ValidateControllerUrl(string url, IEnumerable<string?>? collectivesControllingProfiles, out UrlConfigContract urlConfig) => throw new NotImplementedException();
}
