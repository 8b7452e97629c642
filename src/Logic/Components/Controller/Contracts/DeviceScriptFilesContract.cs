/*
 * Wraps the device script file list under the JSON key data.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

public class DeviceScriptFilesContract
{
    [JsonPropertyName("data")]
    public List<DeviceScriptFileContract> Data { get; set; }
}
