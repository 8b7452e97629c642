namespace Shared.Client.Logic.Components.Sites.Types;

public class SiteConfig
{
    public string ClientCertificateP12 { get; set; }

    public string CaCert { get; set; }
}
