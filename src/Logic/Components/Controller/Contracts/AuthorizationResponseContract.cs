/*
 * Read by System.Text.Json under the attribute names. Every reference field here is declared
 * nullable, so anything the JSON omits reads as null, and the two flags read as false.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;
using Shared.Client.Tokens;

/// <summary>
/// The answer of GET /authorization/: one entitlement token (JWT) per site the user may reach,
/// and the settings the controller hands out with them.
/// </summary>
public class AuthorizationResponseContract
{
    /// <summary>
    /// Raw strings; nothing in this class decodes or checks them.
    /// </summary>
    [JsonPropertyName("entitlementTokens")]
    public List<string>? EntitlementTokens { get; set; }

    [JsonPropertyName("claimsToken")]
    public string? ClaimsToken { get; set; }

    [JsonPropertyName("ringfenceRules")]
    public List<RingfenceRule>? RingfenceRules { get; set; }

    [JsonPropertyName("proxyAutoConfigUrl")]
    public string? ProxyAutoConfigUrl { get; set; }

    [JsonPropertyName("proxyAutoConfigPersist")]
    public bool ProxyAutoConfigPersist { get; set; }

    [JsonPropertyName("trustedNetworkCheckDnsSuffix")]
    public string? TrustedNetworkCheckDnsSuffix { get; set; }

    /// <summary>
    /// Its properties carry no name attributes, so their JSON keys follow the serializer's naming
    /// options; a missing toggle reads Invalid.
    /// </summary>
    [JsonPropertyName("clientSettings")]
    public ControllerDefinedClientSettings? ClientSettings { get; set; }

    [JsonPropertyName("profileSettings")]
    public ProfileSettingsContract? ProfileSettings { get; set; }

    [JsonPropertyName("helpUrl")]
    public string? HelpUrl { get; set; }

    [JsonPropertyName("messageOfTheDay")]
    public string? MessageOfTheDay { get; set; }

    [JsonPropertyName("clientUpdateUrl")]
    public string? ClientUpdateUrl { get; set; }

    [JsonPropertyName("forceClientUpdate")]
    public bool ForceClientUpdate { get; set; }
}
