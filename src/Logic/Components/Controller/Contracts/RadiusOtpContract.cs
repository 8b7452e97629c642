/*
 * An OtpContract that also sends a state string under state.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

public class RadiusOtpContract : OtpContract
{
    [JsonPropertyName("state")]
    public string State { get; set; }
}
