/*
 * Serialized by System.Text.Json under the attribute names; fields left null are still written as
 * null unless the serializer options skip them. Otp is an OnBoardingOtp, whose properties have no
 * name attributes, so its keys inside otp follow the serializer options.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// A sign-in request: the identity provider and what it signs in with, and the device.
/// </summary>
public class LoginContract
{
    [JsonPropertyName("providerName")]
    public string? ProviderName { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("password")]
    public string? Password { get; set; }

    [JsonPropertyName("samlResponse")]
    public string? SamlResponse { get; set; }

    [JsonPropertyName("signedData")]
    public string? SignedData { get; set; }

    [JsonPropertyName("deviceId")]
    public string? DeviceId { get; set; }

    [JsonPropertyName("hostname")]
    public string? Hostname { get; set; }

    [JsonPropertyName("onBoardingCookie")]
    public string? OnBoardingCookie { get; set; }

    [JsonPropertyName("otp")]
    public OnBoardingOtp? Otp { get; set; }
}
