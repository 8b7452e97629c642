/*
 * JSON shape carrying one certificate as a string under certificate.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

public class CertificateContract
{
    [JsonPropertyName("certificate")]
    public string? Certificate { get; set; }
}
