namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// An identity provider as the controller names it; Type is Credentials, Saml or Certificate.
/// </summary>
public class ProviderNameObject
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }
}
