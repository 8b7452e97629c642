namespace Shared.Client.Tokens;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Model.Types;

public class AuthorizationData
{
    public List<EntitlementToken> Tokens { get; set; }

    public List<SiteEntitlements> SiteEntitlements { get; set; }

    public List<RingfenceRule>? RingfenceRules { get; set; }

    public ClaimsToken? ClaimsToken { get; set; }

    public string? ProxyAutoConfigUrl { get; set; }

    public bool ProxyAutoConfigPersist { get; set; }

    public string? TrustedNetworkCheckDnsSuffix { get; set; }

    public ControllerDefinedClientSettings? ClientSettings { get; set; }

    public ProfileSettingsContract? ProfileSettings { get; set; }

    public string? HelpUrl { get; set; }

    public string? MessageOfTheDay { get; set; }

    public string? ClientUpdateUrl { get; set; }

    public bool ForceClientUpdate { get; set; }
}
