/*
 * Error body with a failure type and a message, both nullable strings.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

using System.Text.Json.Serialization;

public class AuthenticationErrorContract
{
    [JsonPropertyName("failureType")]
    public string? FailureType { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
