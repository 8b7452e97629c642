namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Utility.Json;

/// <summary>
/// The body of a 406 (API version not acceptable) answer.
/// </summary>
public class NotAcceptableRestErrorContract
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Null when the body is not such a JSON object.
    /// </summary>
    public static NotAcceptableRestErrorContract? FromBody(string body)
    {
        try
        {
            return body.ToObject<NotAcceptableRestErrorContract>();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
