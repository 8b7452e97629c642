/*
 * The JSON answer to authentication, bound by System.Text.Json through the attribute names: the
 * claims token plus on-demand claim commands, device script checksums, verified DNS name JWTs, an
 * onboarding cookie, and DNS, network-profile, password-warning and inactivity settings. The three
 * non-nullable lists are never initialized here, so they stay null when the JSON omits them;
 * missing bools read false and a missing timeout reads 0.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;
using Shared.Client.Tokens;

public class AuthenticationResponseContract
{
    [JsonPropertyName("claimsToken")]
    public string? ClaimsToken { get; set; }

    [JsonPropertyName("onDemandClaims")]
    public List<OnDemandClaimContract> OnDemandClaims { get; set; }

    [JsonPropertyName("deviceScriptChecksums")]
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; }

    [JsonPropertyName("verifiedDnsNamesJwts")]
    public List<string> VerifiedDnsNamesJwts { get; set; }

    [JsonPropertyName("onBoardingCookie")]
    public string? OnBoardingCookie { get; set; }

    [JsonPropertyName("dnsServers")]
    public List<string>? DnsServers { get; set; }

    [JsonPropertyName("dnsSearchDomains")]
    public List<string>? DnsSearchDomains { get; set; }

    [JsonPropertyName("blockLocalDnsRequests")]
    public bool BlockLocalDnsRequests { get; set; }

    [JsonPropertyName("enforceWindowsNetworkProfileAsDomain")]
    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }

    [JsonPropertyName("passwordWarning")]
    public PasswordWarningContract? PasswordWarning { get; set; }

    [JsonPropertyName("inactivityTimeoutMinutes")]
    public int InactivityTimeoutMinutes { get; set; }

    [JsonPropertyName("networkInactivityTimeoutEnabled")]
    public bool NetworkInactivityTimeoutEnabled { get; set; }
}
