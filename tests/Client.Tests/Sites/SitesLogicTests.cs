/*
 * Exercises GatewayLogic and ProxyVpnDriver in process, without the service. Gateway builds a
 * GatewayLogic for Site A from Fake objects whose named members return fixed values, and each test
 * supplies its own control channel client and device claims token. The tests advance the gateway
 * by calling Process with explicit Time values instead of waiting. Collected returns a request
 * handler whose answer is already set, so the faked BeginLogin hands back a finished request.
 */
namespace Client.Tests.Sites;

using Client.Tests.Session;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Proxy;

public class SitesLogicTests
{
    [Fact]
    public void UnreachableSitesAfterTheFirstReportGoOutOnceTheDelayEndsAsOneReport()
    {
        // Each BeginSendUnreachableSites call adds its site list here; null is the faked call's
        // return value.
        var reports = new List<List<SiteIdentifier>>();
        var client = Fake<IControlChannelClient>.Create()
            .On(nameof(IControlChannelClient.BeginLogin), _ => Collected(true))
            .On(nameof(IControlChannelClient.BeginSendUnreachableSites), args => { reports.Add((List<SiteIdentifier>)args[0]!); return null; });
        using var logic = Gateway(client.Object, () => new DeviceClaimsToken());

        logic.Process(new Time(0));
        logic.Process(new Time(0.1));
        // The test expects the gateway to be connected after ticks at 0 and 0.1, because the faked
        // login is answered at once.
        Assert.True(logic.IsConnected);

        logic.NotifySitesUnreachableUpdated([new SiteIdentifier { Name = "B" }]);
        logic.Process(new Time(1));
        // The first unreachable set goes out on the next tick.
        Assert.Single(reports);

        logic.NotifySitesUnreachableUpdated([new SiteIdentifier { Name = "C" }]);
        logic.Process(new Time(2));
        logic.NotifySitesUnreachableUpdated([new SiteIdentifier { Name = "D" }]);
        logic.Process(new Time(5.5));
        // C and D are reported after the first report, and nothing more has gone out by time 5.5.
        Assert.Single(reports);

        logic.Process(new Time(8.1));
        // At 8.1 a single further report goes out, and it holds only D, so the later notification
        // replaced the pending C instead of joining it.
        Assert.Equal(["B", "D"], reports.Select(report => Assert.Single(report).Name));
    }

    [Fact]
    public void AGatewayLogsInOnlyOnceItsDeviceClaimsTokenIsThere()
    {
        DeviceClaimsToken? deviceClaims = null;
        var logins = 0;
        var client = Fake<IControlChannelClient>.Create().On(nameof(IControlChannelClient.BeginLogin), _ => { logins++; return Collected(true); });
        using var logic = Gateway(client.Object, () => deviceClaims);

        logic.Process(new Time(0));
        logic.Process(new Time(0.1));
        // While the device claims function returns null, two ticks leave the gateway unconnected.
        Assert.False(logic.IsConnected);

        deviceClaims = new DeviceClaimsToken();
        logic.Process(new Time(0.2));
        Assert.True(logic.IsConnected);
        // A single tick connects the gateway once the token appears. BeginLogin was called exactly
        // once in total, so no login was tried while the token was missing.
        Assert.Equal(1, logins);
    }

    [Fact]
    public async Task ADeploymentEndsWithoutAConnectedSiteAndAMessageForASiteStillConnectingIsAnError()
    {
        var driver = await ProxyVpnDriver.CreateAsync(new NullProxyAutoConfig());
        var errors = new List<string>();
        driver.OnControlChannelErrorReceived += errors.Add;
        await driver.ConnectAsync();
        // The first synchronize has no sites. It runs on the thread pool and must finish within
        // ten seconds.
        await Task.Run(() => driver.SynchronizeSiteConfigAsync(new SiteConfig { ClientCertificateP12 = "p12", CaCert = "ca" })).WaitAsync(TimeSpan.FromSeconds(10));

        // A site with no gateway keeps trying to connect until the sites are undeployed.
        var site = new SiteDefinition("Site A", "10.0.0.1", null!, [], [], false, [], [], new SpaConfigWithMode());
        // This synchronize does not finish on its own, so it runs as a task that is awaited only
        // after UnDeployAsync.
        var deploying = Task.Run(() => driver.SynchronizeSiteConfigAsync(new SiteConfig { ClientCertificateP12 = "p12", CaCert = "ca", Sites = [site] }));
        // The half-second pause lets the site start deploying before the message is sent.
        await Task.Delay(500);
        await driver.SendControlChannelMessageAsync(new VpnDriverControlChannelMessageContract { SiteId = "Site A", Message = new { method = "ping" } });
        // Sending to a site that is still connecting raises OnControlChannelErrorReceived with the
        // site id.
        Assert.Contains("Site A", errors);

        await driver.UnDeployAsync();
        // Undeploying must let the pending synchronize finish within ten seconds.
        await deploying.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private static GatewayLogic Gateway(IControlChannelClient client, Func<DeviceClaimsToken?> deviceClaims)
    {
        var factory = Fake<IControlChannelFactory>.Create().On(nameof(IControlChannelFactory.CreateControlChannelClient), _ => client);
        var tokens = Fake<ITokenProvider>.Create()
            .On("get_" + nameof(ITokenProvider.ClaimsToken), _ => new ClaimsToken())
            .On(nameof(ITokenProvider.GetEntitlementToken), _ => new EntitlementToken { TokenInfo = new EntitlementTokenInfo { ExpirationTime = DateTime.Now.AddHours(1) } });
        var device = Fake<IDeviceClaimsTokenConsumer>.Create().On("get_" + nameof(IDeviceClaimsTokenConsumer.DeviceClaimsToken), _ => deviceClaims());
        return new GatewayLogic("Site A", "gw", "test", factory.Object, tokens.Object, device.Object,
            new RetryTimerIncreasing(1.0, 30.0, RetryTimer.TimerState.Due), new RetryTimerIncreasing(3.0, 10.0, RetryTimer.TimerState.Due));
    }

    private static ControlChannelRequestHandler Collected(bool result)
    {
        var handler = new ControlChannelRequestHandler("test");
        // The callback from CreateRequest is invoked at once with the given result and a null
        // second value, so the handler already holds its answer when it is returned.
        handler.CreateRequest()(new(result, null), "test");
        return handler;
    }
}
