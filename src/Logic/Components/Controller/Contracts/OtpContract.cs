/*
 * OTP answer: claim suffix, the code, and the provider as a Guid, which reads Guid.Empty when
 * absent.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

public class OtpContract
{
    [JsonPropertyName("claimSuffix")]
    public string ClaimSuffix { get; set; }

    [JsonPropertyName("otp")]
    public string? Otp { get; set; }

    [JsonPropertyName("providerId")]
    public Guid ProviderId { get; set; }
}
