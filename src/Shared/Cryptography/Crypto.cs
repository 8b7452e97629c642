using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography;

public static class Crypto
{
    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 bytes of the value.
    /// </summary>
    public static string ComputeSha256Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
