namespace Shared.Cryptography;

public static class Crypto
{
    public static string ComputeSha256Hash(string value) => throw new NotImplementedException();
}
