/*
 * JSON shape holding a list of policy names, keyed policyNames.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

using System.Text.Json.Serialization;

public class BrokeredEntitlementContract
{
    [JsonPropertyName("policyNames")]
    public List<string> PolicyNames { get; set; }
}
