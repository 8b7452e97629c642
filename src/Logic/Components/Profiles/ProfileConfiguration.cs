/*
 * Holds one profile as a collective's configuration describes it and matches it against stored
 * profiles. IsSameProfileAs compares only host, port and path, case-insensitively, and
 * HasSameIdentityProviderAs compares provider names, so callers combine the two to find the stored
 * profile that a configuration stands for.
 */
namespace Shared.Client.Logic.Components.Profiles;

using Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// A profile as a collective's profile configuration prescribes it.
/// </summary>
public class ProfileConfiguration
{
    public string? Name { get; init; }

    public ControllerUrl? ControllerUrl { get; init; }

    public string? IdentityProviderName { get; init; }

    public string? CaFingerprint { get; init; }

    public string? Grouping { get; init; }

    /// <summary>
    /// Same controller address (the identity provider may differ).
    /// </summary>
    public bool IsSameProfileAs(Profile profile) =>
        ControllerUrl?.Url != null && profile.ControllerUrl?.Url != null && Uri.Compare(ControllerUrl.Url, profile.ControllerUrl.Url, UriComponents.HostAndPort | UriComponents.Path, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>
    /// Two null names are equal here, so a configuration without a provider name matches a stored
    /// profile that has no identity provider.
    /// </summary>
    public bool HasSameIdentityProviderAs(Profile profile) => string.Equals(IdentityProviderName, profile.IdentityProvider?.Name, StringComparison.InvariantCultureIgnoreCase);

    public string ToLogString() => $"configured profile '{Name}' ({ControllerUrl}, {IdentityProviderName})";
}
