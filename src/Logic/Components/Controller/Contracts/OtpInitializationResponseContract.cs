/*
 * JSON shape for setting up a one-time password, read by System.Text.Json under the attribute
 * names. Timeout and SendPassword are nullable, so a missing field stays null and is told apart
 * from zero or false; IsRegistrationFlow is a plain bool and reads false when missing. The strings
 * are all nullable.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

public class OtpInitializationResponseContract
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("secret")]
    public string? Secret { get; set; }

    [JsonPropertyName("barcode")]
    public string? Barcode { get; set; }

    [JsonPropertyName("otpAuthUrl")]
    public string? OtpAuthUrl { get; set; }

    [JsonPropertyName("inputType")]
    public string? InputType { get; set; }

    [JsonPropertyName("responseMessage")]
    public string? ResponseMessage { get; set; }

    [JsonPropertyName("state")]
    public string? State { get; set; }

    [JsonPropertyName("timeout")]
    public int? Timeout { get; set; }

    [JsonPropertyName("sendPassword")]
    public bool? SendPassword { get; set; }

    [JsonPropertyName("challenge")]
    public string? Challenge { get; set; }

    [JsonPropertyName("isRegistrationFlow")]
    public bool IsRegistrationFlow { get; set; }
}
