namespace Shared.Client.Logic.IdentityProviders;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;

/// <summary>
/// Signs in with user name and password. With remember me the credentials outlive a sign-in; they
/// can be kept in secure storage, encrypted under the client's crypto key.
/// </summary>
public class CredentialProvider : IdentityProvider, IRememberMe
{
    public CredentialProvider(ProviderNameObject details) : base(details)
    {
    }

    public override string Type => "Credentials";

    public Credentials? Credentials { get; set; }

    /// <summary>
    /// True while the user's credentials are remembered (kept after sign-in and in storage).
    /// </summary>
    public bool RememberMe { get; set; }

    public override bool RequireUiAction => Credentials?.Password == null;

    /// <summary>
    /// Forgets the credentials and the remember-me choice.
    /// </summary>
    public void ClearRememberMe()
    {
        Credentials = null;
        RememberMe = false;
    }

    /// <summary>
    /// Remembered credentials are kept after a sign-in; others are forgotten.
    /// </summary>
    public override void DiscardToken()
    {
        if (!RememberMe)
        {
            Credentials = null;
        }
    }

    protected override void FillAuthenticationContract(LoginContract contract)
    {
        contract.Username = Credentials?.Username;
        contract.Password = Credentials?.Password;
    }

    /// <summary>
    /// The credentials stored under the key (a profile), or null when none are stored, there is no
    /// key, or they do not decrypt under the crypto key.
    /// </summary>
    public static async Task<Credentials?> FetchStoredCredentialsAsync(ISecureStorage secureStorage, string? credentialsKey, string? cryptoKey) =>
        credentialsKey == null || cryptoKey == null ? null : Unprotect(await secureStorage.FetchCredentialsAsync(credentialsKey).ConfigureAwait(false), cryptoKey);

    /// <summary>
    /// Stores the credentials under the key, encrypted (AES-GCM) under the crypto key.
    /// </summary>
    public static Task StoreCredentialsAsync(ISecureStorage secureStorage, string? credentialsKey, string? cryptoKey, Credentials credentials) =>
        credentialsKey == null || cryptoKey == null ? Task.CompletedTask : secureStorage.StoreCredentialsAsync(credentialsKey, Protect(credentials, cryptoKey));

    private static string Protect(Credentials credentials, string cryptoKey)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(new[] { credentials.Username, credentials.Password });
        var sealedData = new byte[28 + plain.Length];
        RandomNumberGenerator.Fill(sealedData.AsSpan(0, 12));
        using var aes = new AesGcm(Key(cryptoKey), 16);
        aes.Encrypt(sealedData.AsSpan(0, 12), plain, sealedData.AsSpan(28), sealedData.AsSpan(12, 16));
        return Convert.ToBase64String(sealedData);
    }

    private static Credentials? Unprotect(string? protectedCredentials, string cryptoKey)
    {
        try
        {
            var sealedData = Convert.FromBase64String(protectedCredentials ?? "");
            if (sealedData.Length < 28)
            {
                return null;
            }

            var plain = new byte[sealedData.Length - 28];
            using var aes = new AesGcm(Key(cryptoKey), 16);
            aes.Decrypt(sealedData.AsSpan(0, 12), sealedData.AsSpan(28), sealedData.AsSpan(12, 16), plain);
            return JsonSerializer.Deserialize<string?[]>(plain) is [{ } username, { } password] ? new Credentials { Username = username, Password = password } : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    private static byte[] Key(string cryptoKey) => SHA256.HashData(Encoding.UTF8.GetBytes(cryptoKey));
}
