/*
 * Profile settings from the controller: three flags and the prescribed profiles; Profiles is
 * non-nullable but uninitialized, so it is null when absent.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

public class ProfileSettingsContract
{
    [JsonPropertyName("controlledByAdmin")]
    public bool ControlledByAdmin { get; set; }

    [JsonPropertyName("force")]
    public bool Force { get; set; }

    [JsonPropertyName("silent")]
    public bool Silent { get; set; }

    [JsonPropertyName("profiles")]
    public List<ProfileContract> Profiles { get; set; }
}
