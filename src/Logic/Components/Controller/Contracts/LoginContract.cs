namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

public class LoginContract
{
    [JsonPropertyName("onBoardingCookie")]
    public string? OnBoardingCookie { get; set; }

    [JsonPropertyName("otp")]
    public OnBoardingOtp? Otp { get; set; }
}
