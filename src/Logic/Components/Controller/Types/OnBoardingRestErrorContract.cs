/*
 * The JSON error body of an on-boarding request, bound to the camel-case names in its attributes;
 * otpRequired carries the controller's flag for a one-time password.
 */
namespace Shared.Client.Logic.Components.Controller.Types;

using System.Text.Json.Serialization;

public class OnBoardingRestErrorContract
{
    [JsonPropertyName("otpRequired")]
    public bool OtpRequired { get; set; }

    [JsonPropertyName("otpMessage")]
    public string? OtpMessage { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
