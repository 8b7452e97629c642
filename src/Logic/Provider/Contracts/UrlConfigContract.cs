namespace Shared.Client.Logic.Provider.Contracts;

using Shared.Client.Spa;

public class UrlConfigContract
{
    public SpaConfig? Spa { get; set; }

    public string? IdentityProviderName { get; set; }

    public string? CaFingerprint { get; set; }

    public string? NextCaFingerprint { get; set; }

    public string? ProfileName { get; set; }
}
