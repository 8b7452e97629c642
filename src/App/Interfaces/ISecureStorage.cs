/*
 * Declares async storage for CA certificates per host, client certificates per storage name,
 * onboarding cookies, credentials per profile and OIDC refresh tokens, plus import from a blob and
 * a full wipe.
 */
namespace Shared.Client.App.Interfaces;

public interface ISecureStorage
{
    event Action? OnReload;

    /// <summary>
    /// Fetch methods return a nullable string, so callers must handle an absent entry.
    /// </summary>
    Task<string?> FetchCaCertificateAsync(string? host, bool throwIfNotStoredInSystem);

    Task StoreCaCertificateAsync(string host, string caCertificate);

    Task<string?> FetchNextCaCertificateAsync(string host);

    Task StoreNextCaCertificateAsync(string host, string nextCaCertificate);

    Task MigrateNextCaCertificateAsync(string host, string onBoardingPrefix, string nextOnBoardingPrefix);

    Task<string?> FetchClientCertificateAsync(string storageName);

    /// <summary>
    /// Accepts a null certificate, just as StoreOnBoardingCookieAsync accepts a null cookie.
    /// </summary>
    Task StoreClientCertificateAsync(string storageName, string? certificate);

    Task RemoveClientCertificateAsync(string storageName);

    Task<string?> FetchOnBoardingCookieAsync(string onBoardingKey);

    Task StoreOnBoardingCookieAsync(string onBoardingKey, string? onBoardingCookie);

    Task<string?> FetchCredentialsAsync(string profile);

    Task StoreCredentialsAsync(string profile, string credentials);

    Task RemoveCredentialsAsync(string profile);

    Task RemoveOidcRefreshTokenAsync(string identityProviderName);

    Task SaveFromBlobAsync(string storedSettingsBlob);

    Task WipeAsync();
}
