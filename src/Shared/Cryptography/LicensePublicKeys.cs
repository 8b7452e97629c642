namespace Shared.Cryptography;

public static class LicensePublicKeys
{
    public static IEnumerable<string> LicenseTestPublicKeys { get; }
}
