/*
 * Serializable record holding a site and a gateway id under the JSON names "site-id" and "gw-id",
 * with an "id" field that the constructor always sets to the same fixed value.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public class DisconnectedGateway
    {
        [JsonPropertyName("id")]
        public readonly string ConfigId;
        [JsonPropertyName("site-id")]
        public readonly string SiteId;
        [JsonPropertyName("gw-id")]
        public readonly string GatewayId;

        public DisconnectedGateway(string siteId, string gatewayId)
        {
            // Static value, see the constructor of the Config
            ConfigId = "staticid";
            SiteId = siteId;
            GatewayId = gatewayId;

        }
    }
}
