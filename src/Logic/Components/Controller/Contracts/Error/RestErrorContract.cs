/*
 * Generic error body whose only field is a nullable message string.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

using System.Text.Json.Serialization;

public class RestErrorContract
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
