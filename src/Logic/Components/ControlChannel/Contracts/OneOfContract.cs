/*
 * A group of alternative remedy actions, identified by its group id and shown to the user under
 * its display name.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

using System.Text.Json.Serialization;

public class OneOfContract
{
    [JsonPropertyName("groupId")]
    public string? GroupId { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("actions")]
    public List<OneOfActionContract>? Actions { get; set; }
}
