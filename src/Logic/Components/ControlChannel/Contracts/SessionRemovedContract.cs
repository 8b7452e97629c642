/*
 * Notice that the gateway removed the session, with a reason.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

using System.Text.Json.Serialization;

public class SessionRemovedContract
{
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}
