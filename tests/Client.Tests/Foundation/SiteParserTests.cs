/*
 * Checks that SiteParser.CreateSite builds a site from an entitlement token. Gateways and
 * connection brokers lacking a name or a host are dropped, the rest keep their order, and a null
 * gateway list stays null.
 */
using Shared.Client.Logic.Provider;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Client.Tests.Foundation;

public class SiteParserTests
{
    [Fact]
    public void EntriesWithoutNameOrHostAreDroppedInOrder()
    {
        var token = new EntitlementToken
        {
            SiteInfo = new SiteInfo
            {
                Name = "Site A",
                Gateways =
                [
                    new GatewayInfo { Name = "gw1", Host = "h1", Weight = 5 },
                    new GatewayInfo { Name = null, Host = "h2" },
                    new GatewayInfo { Name = "gw3", Host = null },
                    new GatewayInfo { Name = "gw4", Host = "h4" },
                ],
                ConnectionBrokers = [new ConnectionBrokerInfo { Name = "b1", Host = null }, new ConnectionBrokerInfo { Name = "b2", Host = "hb2" }],
            },
            TokenInfo = new EntitlementTokenInfo { AllocatedIpv4 = "10.0.0.2", AllocatedIpv6 = "fd00::2" },
        };

        var site = SiteParser.CreateSite(token, new SpaConfigWithMode());

        // Of four gateways only gw1 and gw4 have both a name and a host; the name becomes the Id.
        Assert.Equal(["gw1", "gw4"], site.Gateways!.Select(gateway => gateway.Id));
        // The first surviving gateway, gw1, keeps its weight of 5.
        Assert.Equal(5, site.Gateways![0].Weight);
        // b1 has no host, so only b2 remains.
        Assert.Equal(["b2"], site.ConnectionBrokers.Select(broker => broker.Id));
        // The site's Ipv4 comes from the token info's allocated IPv4.
        Assert.Equal("10.0.0.2", site.Ipv4);
    }

    [Fact]
    public void MissingGatewayListStaysMissing()
    {
        var token = new EntitlementToken { SiteInfo = new SiteInfo { Name = "Site B", Gateways = null } };
        // A null list is not replaced with an empty one.
        Assert.Null(SiteParser.CreateSite(token, new SpaConfigWithMode()).Gateways);
    }
}
