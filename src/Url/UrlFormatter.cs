namespace Shared.Client.Url;

using System.Web;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;
using Shared.Client.Spa;

/// <summary>
/// Reads a profile URL: https://controller[:port][/path]/?idp=NAME&amp;fingerprint=HEX with the
/// optional parameters nextFingerprint, profileName, spaName and spaKey. The fingerprints are the
/// lower-case hex SHA-256 of the controller's CA certificate (current and next).
/// </summary>
public static class UrlFormatter
{
    /// <summary>
    /// Returns the controller's base URL (the profile URL without its query) and the settings of its
    /// query. Throws UrlException when the URL is not a profile URL, or when a collective controls
    /// the profiles (then users cannot add profiles of their own).
    /// </summary>
    public static Uri ValidateControllerUrl(string url, IEnumerable<string?>? collectivesControllingProfiles, out UrlConfigContract urlConfig)
    {
        if (collectivesControllingProfiles?.Any(collective => !string.IsNullOrEmpty(collective)) == true)
        {
            throw new UrlException("Profiles are controlled by a collective's profile configuration.", DisplayMessages.ProfilesControlledByAdmin);
        }

        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new UrlException($"'{url}' is not an https URL.", DisplayMessages.InvalidControllerUrl);
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        string? Read(string name) => string.IsNullOrWhiteSpace(query[name]) ? null : query[name]!.Trim();
        var fingerprint = Read("fingerprint")?.ToLowerInvariant();
        var nextFingerprint = Read("nextFingerprint")?.ToLowerInvariant();
        if (Read("idp") == null || !IsFingerprint(fingerprint) || (nextFingerprint != null && !IsFingerprint(nextFingerprint)))
        {
            throw new UrlException($"'{url}' lacks the identity provider or a valid CA fingerprint.", DisplayMessages.InvalidControllerUrl);
        }

        urlConfig = new UrlConfigContract
        {
            IdentityProviderName = Read("idp"),
            CaFingerprint = fingerprint,
            NextCaFingerprint = nextFingerprint,
            ProfileName = Read("profileName"),
            Spa = Read("spaKey") == null ? null : new SpaConfig { Name = Read("spaName"), Key = Read("spaKey") },
        };
        return new Uri(uri.GetLeftPart(UriPartial.Path));
    }

    private static bool IsFingerprint(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
