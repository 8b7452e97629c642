namespace Shared.Client.App;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.App.Interfaces;
using Shared.Debug;

/// <summary>
/// The secrets of the client (CA and client certificates, on-boarding cookies, credentials,
/// refresh tokens), kept in secure-storage.json of the data folder, readable by the owner only.
/// Each value sits in a section under a key (a host, a storage name, a profile).
/// </summary>
public class SecureStorage : ISecureStorage
{
    private const string CaCertificates = "caCertificates";
    private const string NextCaCertificates = "nextCaCertificates";
    private const string ClientCertificates = "clientCertificates";
    private const string OnBoardingCookies = "onBoardingCookies";
    private const string Credentials = "credentials";
    private const string OidcRefreshTokens = "oidcRefreshTokens";

    private readonly object _lock = new();
    private readonly JsonFileStore _store;
    private readonly SettingsManager _settingsManager;

    public SecureStorage(string dataFolder, SettingsManager settingsManager)
    {
        _store = new JsonFileStore(Path.Combine(dataFolder, "secure-storage.json"));
        _settingsManager = settingsManager;
        _store.OnChanged += () => OnStored?.Invoke();
        _settingsManager.Store.OnChanged += () => OnStored?.Invoke();
    }

    /// <summary>
    /// Raised after a blob from the UI has replaced the stored settings and secrets.
    /// </summary>
    public event Action? OnReload;

    /// <summary>
    /// Raised after any stored setting or secret has changed; <see cref="CreateBlob"/> then holds
    /// the new state.
    /// </summary>
    internal event Action? OnStored;

    public Task<string?> FetchCaCertificateAsync(string? host, bool throwIfNotStoredInSystem) => Task.FromResult(host == null ? null : Fetch(CaCertificates, host));

    public Task StoreCaCertificateAsync(string host, string caCertificate) => StoreAsync(CaCertificates, host, caCertificate);

    public Task<string?> FetchNextCaCertificateAsync(string host) => Task.FromResult(Fetch(NextCaCertificates, host));

    public Task StoreNextCaCertificateAsync(string host, string nextCaCertificate) => StoreAsync(NextCaCertificates, host, nextCaCertificate);

    /// <summary>
    /// The next CA certificate of the host becomes its CA certificate, and the on-boarding cookies
    /// stored under the old prefix move to the new one.
    /// </summary>
    public async Task MigrateNextCaCertificateAsync(string host, string onBoardingPrefix, string nextOnBoardingPrefix)
    {
        if (Fetch(NextCaCertificates, host) is { } nextCaCertificate)
        {
            await StoreAsync(CaCertificates, host, nextCaCertificate).ConfigureAwait(false);
            await StoreAsync(NextCaCertificates, host, null).ConfigureAwait(false);
        }

        lock (_lock)
        {
            var cookies = _store.Get<Dictionary<string, string>>(OnBoardingCookies) ?? new();
            _store.Set(OnBoardingCookies, cookies.ToDictionary(cookie => cookie.Key.StartsWith(onBoardingPrefix, StringComparison.Ordinal) ? nextOnBoardingPrefix + cookie.Key[onBoardingPrefix.Length..] : cookie.Key, cookie => cookie.Value));
        }
    }

    public Task<string?> FetchClientCertificateAsync(string storageName) => Task.FromResult(Fetch(ClientCertificates, storageName));

    public Task StoreClientCertificateAsync(string storageName, string? certificate) => StoreAsync(ClientCertificates, storageName, certificate);

    public Task RemoveClientCertificateAsync(string storageName) => StoreAsync(ClientCertificates, storageName, null);

    public Task<string?> FetchOnBoardingCookieAsync(string onBoardingKey) => Task.FromResult(Fetch(OnBoardingCookies, onBoardingKey));

    public Task StoreOnBoardingCookieAsync(string onBoardingKey, string? onBoardingCookie) => StoreAsync(OnBoardingCookies, onBoardingKey, onBoardingCookie);

    public Task<string?> FetchCredentialsAsync(string profile) => Task.FromResult(Fetch(Credentials, profile));

    public Task StoreCredentialsAsync(string profile, string credentials) => StoreAsync(Credentials, profile, credentials);

    public Task RemoveCredentialsAsync(string profile) => StoreAsync(Credentials, profile, null);

    public Task RemoveOidcRefreshTokenAsync(string identityProviderName) => StoreAsync(OidcRefreshTokens, identityProviderName, null);

    /// <summary>
    /// Replaces the stored settings and secrets with those of a blob made by
    /// <see cref="CreateBlob"/> (the UI of a web client keeps it), then raises
    /// <see cref="OnReload"/>; the client's own keys stay when the blob lacks them. A blob that
    /// cannot be read is logged and ignored.
    /// </summary>
    public Task SaveFromBlobAsync(string storedSettingsBlob)
    {
        JsonObject? settings, secrets;
        try
        {
            var blob = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(storedSettingsBlob)));
            settings = blob?["settings"]?.DeepClone() as JsonObject;
            secrets = blob?["secrets"]?.DeepClone() as JsonObject;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            Log.Warn($"Ignoring a stored settings blob that cannot be read: {e.Message}");
            return Task.CompletedTask;
        }

        settings ??= new();
        settings["cryptoKey"] ??= _settingsManager.CryptoKey;
        settings["deviceId"] ??= _settingsManager.DeviceId;
        _settingsManager.Store.Replace(settings);
        _store.Replace(secrets ?? new());
        OnReload?.Invoke();
        return Task.CompletedTask;
    }

    public Task WipeAsync()
    {
        _store.Replace(new());
        return Task.CompletedTask;
    }

    /// <summary>
    /// The stored settings and secrets as one base64 text, as <see cref="SaveFromBlobAsync"/> reads it.
    /// </summary>
    internal string CreateBlob()
    {
        var blob = new JsonObject { ["settings"] = _settingsManager.Store.Snapshot(), ["secrets"] = _store.Snapshot() };
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(blob.ToJsonString()));
    }

    private string? Fetch(string section, string key) => _store.Get<Dictionary<string, string>>(section)?.GetValueOrDefault(key);

    private Task StoreAsync(string section, string key, string? value)
    {
        lock (_lock)
        {
            var values = _store.Get<Dictionary<string, string>>(section) ?? new();
            if (values.GetValueOrDefault(key) == value)
            {
                return Task.CompletedTask;
            }

            if (value == null)
            {
                values.Remove(key);
            }
            else
            {
                values[key] = value;
            }

            _store.Set(section, values);
        }

        return Task.CompletedTask;
    }
}
