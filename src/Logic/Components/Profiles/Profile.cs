namespace Shared.Client.Logic.Components.Profiles;

using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

/// <summary>
/// A controller and identity provider the user signs in to. Its id is made from both, so one
/// controller address and provider give one profile.
/// </summary>
public class Profile
{
    public Profile(string name, ControllerUrl controllerUrl, string? caFingerprint, IdentityProvider? identityProvider)
        : this(name, controllerUrl, caFingerprint, identityProvider, identityProvider?.Name)
    {
    }

    public Profile(ProfileConfiguration profileConfiguration, IdentityProvider? identityProvider, string? configuringCollective)
        : this(profileConfiguration.Name ?? $"{profileConfiguration.ControllerUrl?.Url?.Host}-{profileConfiguration.IdentityProviderName}", profileConfiguration.ControllerUrl!,
            profileConfiguration.CaFingerprint, identityProvider, identityProvider?.Name ?? profileConfiguration.IdentityProviderName)
    {
        Grouping = profileConfiguration.Grouping;
        ConfiguringCollective = configuringCollective;
    }

    private Profile(string name, ControllerUrl controllerUrl, string? caFingerprint, IdentityProvider? identityProvider, string? identityProviderName)
    {
        Name = name;
        ControllerUrl = controllerUrl;
        CaFingerprint = caFingerprint;
        IdentityProvider = identityProvider;
        ExtractedId = controllerUrl?.Url == null ? null : CreateId(controllerUrl.Url, identityProviderName);
    }

    public string Name { get; init; }

    /// <summary>
    /// "host:port/path/provider" in lower case, e.g. "ctl.example.com:443/local".
    /// </summary>
    public string? ExtractedId { get; init; }

    /// <summary>
    /// Profiles of one group are alternatives for each other (failover between collectives).
    /// </summary>
    public string? Grouping { get; set; }

    public string? CaFingerprint { get; set; }

    /// <summary>
    /// The CA fingerprint of the collective whose profile configuration made this profile; null
    /// when the user added it.
    /// </summary>
    public string? ConfiguringCollective { get; set; }

    public ControllerUrl? ControllerUrl { get; init; }

    public IdentityProvider? IdentityProvider { get; init; }

    public static string CreateId(Uri controllerUrl, string? identityProviderName) =>
        $"{controllerUrl.Authority}{controllerUrl.AbsolutePath.TrimEnd('/')}/{identityProviderName}".ToLowerInvariant();

    public string ToLogString() => $"profile '{Name}' ({ExtractedId})";
}
