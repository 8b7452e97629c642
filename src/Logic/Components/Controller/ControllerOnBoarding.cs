namespace Shared.Client.Logic.Components.Controller;

using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

/// <summary>
/// On-boarding cookies are kept per collective (its CA), user and device.
/// </summary>
public static class ControllerOnBoarding
{
    /// <summary>
    /// The key of the user that a credential provider signs in, or of the provider for the others
    /// (they know their user only once signed in); null when there is none.
    /// </summary>
    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, IdentityProvider provider, DeviceInfo deviceInfo) =>
        DistinguishedOnBoardingCookieKey(caCertificate, provider is CredentialProvider credentialProvider ? credentialProvider.Credentials?.Username : provider.Name, deviceInfo);

    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, string? username, DeviceInfo deviceInfo) =>
        string.IsNullOrEmpty(caCertificate) || string.IsNullOrEmpty(username) ? null : $"{GetOnBoardingPrefix(caCertificate)}{username.ToLowerInvariant()}@{deviceInfo?.DeviceId}";

    /// <summary>
    /// "onboarding:&lt;CA fingerprint&gt;:", the start of every key of the collective.
    /// </summary>
    public static string GetOnBoardingPrefix(string caCertificate) => $"onboarding:{caCertificate.GetSha256ThumbprintLower()}:";
}
