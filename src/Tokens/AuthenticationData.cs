namespace Shared.Client.Tokens;

using Shared.Client.Logic.Components.Controller.Contracts;

public class AuthenticationData
{
    public AuthenticationData(ClaimsToken? claimsToken, List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, string? onBoardingCookie, List<string>? dnsServers, List<string>? dnsSearchDomains, bool blockLocalDnsRequests, bool enforceWindowsNetworkProfileAsDomain, PasswordWarningContract? passwordWarning, int inactivityTimeoutMinutes, bool networkInactivityTimeoutEnabled)
    {
    }

    public ClaimsToken? ClaimsToken { get; set; }

    public List<OnDemandClaimContract> OnDemandClaims { get; set; }

    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; }

    public string? OnBoardingCookie { get; set; }

    public PasswordWarningContract? PasswordWarning { get; set; }

    public int InactivityTimeoutMinutes { get; set; }

    public bool NetworkInactivityTimeoutEnabled { get; set; }
}
