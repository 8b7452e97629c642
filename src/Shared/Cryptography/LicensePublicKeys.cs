namespace Shared.Cryptography;

/// <summary>
/// Test keys for Verified DNS Names JWTs. None is issued to this build: only the production key
/// verifies such a JWT.
/// </summary>
public static class LicensePublicKeys
{
    public static IEnumerable<string> LicenseTestPublicKeys { get; } = [];
}
