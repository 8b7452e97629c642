/*
 * Bundles the claims token from a successful controller authentication with the settings delivered
 * alongside it. Everything except the claims token is fixed at construction, and only ClaimsToken
 * can be swapped afterwards.
 */
namespace Shared.Client.Tokens;

using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// What a successful authentication at the controller gives: the claims token and the settings
/// that come with it.
/// </summary>
public class AuthenticationData
{
    public AuthenticationData(ClaimsToken? claimsToken, List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, string? onBoardingCookie, List<string>? dnsServers, List<string>? dnsSearchDomains, bool blockLocalDnsRequests, bool enforceWindowsNetworkProfileAsDomain, PasswordWarningContract? passwordWarning, int inactivityTimeoutMinutes, bool networkInactivityTimeoutEnabled)
    {
        ClaimsToken = claimsToken;
        // Null claim and checksum lists become empty lists, so callers can enumerate them without
        // null checks.
        OnDemandClaims = onDemandClaims ?? new();
        DeviceScriptChecksums = deviceScriptChecksums ?? new();
        OnBoardingCookie = onBoardingCookie;
        // Unlike the two lists above, the DNS lists are stored exactly as given, so readers must
        // handle null.
        DnsServers = dnsServers;
        DnsSearchDomains = dnsSearchDomains;
        BlockLocalDnsRequests = blockLocalDnsRequests;
        EnforceWindowsNetworkProfileAsDomain = enforceWindowsNetworkProfileAsDomain;
        PasswordWarning = passwordWarning;
        InactivityTimeoutMinutes = inactivityTimeoutMinutes;
        NetworkInactivityTimeoutEnabled = networkInactivityTimeoutEnabled;
    }

    /// <summary>
    /// Replaced when the claims token is refreshed (<see cref="Logic.Provider.TokenProvider"/>).
    /// </summary>
    public ClaimsToken? ClaimsToken { get; set; }

    public List<OnDemandClaimContract> OnDemandClaims { get; }

    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; }

    public string? OnBoardingCookie { get; }

    public List<string>? DnsServers { get; }

    public List<string>? DnsSearchDomains { get; }

    public bool BlockLocalDnsRequests { get; }

    public bool EnforceWindowsNetworkProfileAsDomain { get; }

    public PasswordWarningContract? PasswordWarning { get; }

    /// <summary>
    /// Stored as given; the constructor checks no range, so zero or negative values pass through
    /// unchanged.
    /// </summary>
    public int InactivityTimeoutMinutes { get; }

    public bool NetworkInactivityTimeoutEnabled { get; }
}
