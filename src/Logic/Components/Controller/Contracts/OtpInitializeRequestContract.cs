/*
 * Request body starting OTP setup: the provider id as a string and an optional user password.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

public class OtpInitializeRequestContract
{
    [JsonPropertyName("userPassword")]
    public string? UserPassword { get; set; }

    [JsonPropertyName("providerId")]
    public string ProviderId { get; set; }
}
