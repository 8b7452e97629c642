/*
 * JSON shape holding one public key string under publicKey.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

public class PublicKeyContract
{
    [JsonPropertyName("publicKey")]
    public string PublicKey { get; set; }
}
