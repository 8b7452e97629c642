/*
 * A gateway's app update: its apps keyed by their ids; a missing map parses as no apps.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

using System.Text.Json.Serialization;

public class AppsContract
{
    [JsonPropertyName("apps")]
    public Dictionary<string, AppContract> Apps { get; set; }
}
