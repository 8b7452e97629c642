/*
 * JSON shape holding one command string under the key command.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

public class OnDemandClaimContract
{
    [JsonPropertyName("command")]
    public string Command { get; set; }
}
