/*
 * DNS names with hashes and an expiration; Expiration reads DateTime.MinValue when the JSON leaves
 * it out.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

public class VerifiedDnsNamesContract
{
    [JsonPropertyName("expiration")]
    public DateTime Expiration { get; set; }

    [JsonPropertyName("names")]
    public List<string>? Names { get; set; }

    [JsonPropertyName("hashes")]
    public List<string>? Hashes { get; set; }
}
