// Stand-in for a hardware FIDO2 security key (not a real authenticator): an ECDSA P-256 key pair kept
// in security-key.json of the folder it is given (made on first use), under the PIN that file may
// set ({"pin": "1234"}). It signs a challenge and, when it registers, hands out its public key too.
namespace Shared.Fido2;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

public sealed class Fido2Key
{
    private readonly string? _pin;
    private readonly byte[] _privateKey;

    public Fido2Key(string folder)
    {
        var path = Path.Combine(folder, "security-key.json");
        var file = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();
        _pin = file["pin"]?.GetValue<string>();
        if (file["privateKey"]?.GetValue<string>() is { } privateKey)
        {
            _privateKey = Convert.FromBase64String(privateKey);
            return;
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        _privateKey = key.ExportPkcs8PrivateKey();
        file["privateKey"] = Convert.ToBase64String(_privateKey);
        Directory.CreateDirectory(folder);
        File.WriteAllText(path, file.ToJsonString());
    }

    /// <summary>The PIN the user gave.</summary>
    public string? Pin { get; set; }

    public bool PinRequired => _pin != null && Pin == null;

    /// <summary>
    /// JSON with the Base64 signature of the challenge (ECDSA P-256, SHA-256) and, when it registers,
    /// the Base64 public key (SubjectPublicKeyInfo). A wrong PIN throws CryptographicException.
    /// </summary>
    public string Sign(string challenge, bool register)
    {
        if (_pin != null && Pin != _pin)
        {
            throw new CryptographicException("The PIN of the security key is wrong.");
        }

        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(_privateKey, out _);
        var answer = new JsonObject { ["signature"] = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256)) };
        if (register)
        {
            answer["publicKey"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        }

        return answer.ToJsonString();
    }
}
