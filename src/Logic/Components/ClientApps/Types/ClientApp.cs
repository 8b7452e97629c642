namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// An app the user may launch: a web link, or a remote session to a host. An app of a site waits
/// for that site to be connected; one from an entitlement (no site) launches at once.
/// </summary>
public class ClientApp
{
    public string Id { get; init; } = "";

    public string? Name { get; init; }

    public string? SiteName { get; init; }

    public string? Url { get; init; }

    public string? Host { get; init; }

    public int Port { get; init; }
}
