/*
 * Password warning: a message and an optional expiry, null when the JSON gives none.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

public class PasswordWarningContract
{
    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("expires")]
    public DateTime? Expires { get; set; }
}
