namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// What the VPN driver deploys: the entitled sites with the VPN certificate (base64 PKCS#12) and
/// the CA (PEM) the gateways are checked against.
/// </summary>
public class SiteConfig
{
    public string ClientCertificateP12 { get; init; }

    public string CaCert { get; init; }

    public List<SiteDefinition> Sites { get; init; } = new();

    public List<string>? DnsServers { get; init; }

    public List<string>? SearchDomains { get; init; }

    public string? ProxyAutoConfigUrl { get; init; }

    public bool ProxyAutoConfigUrlPersist { get; init; }

    public override string ToString() => string.Join(", ", Sites.Select(site => site.Name));
}
