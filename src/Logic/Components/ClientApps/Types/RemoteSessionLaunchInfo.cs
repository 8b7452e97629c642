namespace Shared.Client.Logic.Components.ClientApps.Types;

using System.Text.Json.Serialization;

/// <summary>
/// What the UI needs to open a remote session to an app's host.
/// </summary>
public class RemoteSessionLaunchInfo
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("host")]
    public string Host { get; init; } = "";

    [JsonPropertyName("port")]
    public int Port { get; init; }
}
