/*
 * One choice in a one-of group: a remedy plus its type.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

using System.Text.Json.Serialization;

public class OneOfActionContract : RemedyContract
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }
}
