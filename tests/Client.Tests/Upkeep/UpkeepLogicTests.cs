/*
 * Tests logic classes directly: the device network logic that ConnectedLogicFactory builds,
 * pending launches in AppShortcutStore, app parsing in ClientAppParser, and downloads in
 * VersionUpdateLogic. The network test wires real TokenProvider, CertificateProvider,
 * ControllerApi and Setup objects around Fake storage and system information. It then drives the
 * logic with ProcessAsync and counts the OnSuspendAsync and OnResume events while it changes the
 * DNS suffixes the fake reports. Tests that need a temporary folder create their own and delete it
 * at the end.
 */
namespace Client.Tests.Upkeep;

using System.Net.NetworkInformation;
using Client.Tests.Session;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Client.Model.Types;
using Shared.Client.Tokens;

/// <summary>
/// The device network logic the session's factory makes, and the rules of apps and updates.
/// </summary>
public class UpkeepLogicTests
{
    [Fact]
    public async Task OnATrustedNetworkTheSessionSuspendsAndOffItResumes()
    {
        // The fake hands out a copy of this list on each call, so clearing the list later changes
        // what the next check sees.
        var suffixes = new List<string> { "corp.example" };
        var system = Fake<ISystemInformationProvider>.Create()
            .On(nameof(ISystemInformationProvider.GetFilteredNetworkInterfacesAsync), _ => Task.FromResult<IEnumerable<NetworkInterface>>([]))
            .On(nameof(ISystemInformationProvider.GetFilteredDnsSuffixesAsync), _ => Task.FromResult<IEnumerable<string>>(suffixes.ToList()));
        // The trusted-network suffix matches the reported one, so the network counts as trusted at
        // first.
        var tokens = new TokenProvider { AuthorizationData = new AuthorizationData { Tokens = [], SiteEntitlements = [], TrustedNetworkCheckDnsSuffix = "corp.example" } };
        var storage = Fake<ISecureStorage>.Create().Object;
        var certificates = new CertificateProvider(storage, tokens);
        var folder = Directory.CreateTempSubdirectory("upkeep-tests-").FullName;
        var controllerApi = new ControllerApi(storage, system.Object, certificates, tokens, new Setup(folder, Fake<ISettingsManager>.Create().Object), new DeviceClaimsHandler(), new OverrideSrcIpProvider(), 30);
        var factory = new ConnectedLogicFactory(controllerApi, tokens, certificates, new DeviceClaimsHandler(), new LogPackageHandler(folder), null, system.Object);
        using var network = factory.CreateDeviceNetworkLogic(await factory.CreateSiteStatusProviderAsync(new LoginData()));
        var (suspended, resumed) = (0, 0);
        // Returning the post-increment keeps a Task result while counting each suspend.
        network.OnSuspendAsync += () => Task.FromResult(suspended++);
        network.OnResume += () => resumed++;

        await network.InitializeAsync();
        await network.ProcessAsync(new Time(1));
        await network.ProcessAsync(new Time(100));
        // Two ticks on a trusted network give one suspend, not two, and no resume.
        Assert.Equal((1, 0), (suspended, resumed));

        suffixes.Clear();
        await network.ProcessAsync(new Time(200));
        // With no suffix reported, the next tick resumes once.
        Assert.Equal((1, 1), (suspended, resumed));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void LaunchesWaitForTheirAppToBeReadyAndCanBeCancelled()
    {
        // desk is given by host and port, and wiki by URL.
        var store = new AppShortcutStore { Apps = ClientAppParser.ParseSiteApps("Site A", new AppsContract { Apps = new() { ["desk"] = new AppContract { Host = "10.10.0.5", Port = 3389 }, ["wiki"] = new AppContract { Url = "https://wiki" } } }) };

        // An unknown id is refused, and known ids are accepted even though neither launches yet.
        Assert.False(store.Trigger("none", null));
        Assert.True(store.Trigger("desk", null));
        Assert.True(store.Trigger("wiki", null));
        // With the readiness check always false, no launch is taken.
        Assert.Empty(store.TakeLaunches(_ => false));
        Assert.True(store.Cancel("wiki"));
        // Cancel removes the pending wiki launch, so a second cancel finds nothing.
        Assert.False(store.Cancel("wiki"));

        // An app gone from the session is taken too, as a failed launch.
        store.Apps = [];
        // desk was never cancelled, and with the apps emptied it comes back with a null app.
        var (id, app, _) = Assert.Single(store.TakeLaunches(_ => false));
        Assert.Equal(("desk", null), (id, app));
    }

    [Fact]
    public void EntitlementAppsAreNamedByTheirEntitlementAndHaveNoSite()
    {
        // The null entry in the list yields no app, so exactly one app results.
        var app = Assert.Single(ClientAppParser.ParseEntitlementApps([new SiteEntitlements { Entitlements = [new Entitlement { Name = "Intranet", AppShortcuts = [new AppContract { Name = "Wiki", Url = "https://wiki" }] }] }, null]));

        // The id joins the entitlement and shortcut names with a slash, as in Intranet/Wiki, and
        // SiteName stays null.
        Assert.Equal(("Intranet/Wiki", "Wiki", null, "https://wiki"), (app.Id, app.Name, app.SiteName, app.Url));
    }

    [Fact]
    public async Task AFailedDownloadReportsTheError()
    {
        var folder = Directory.CreateTempSubdirectory("upkeep-tests-").FullName;
        var update = new VersionUpdateLogic(folder, Fake<ISecureStorage>.Create().Object);
        var states = new List<UpdateClientState>();
        update.UpdateStateChangedAsync += result =>
        {
            states.Add(result.State);
            return Task.CompletedTask;
        };

        // Before any update is triggered, starting the update fails.
        Assert.False((await update.StartUpdatingAsync()).success);
        // The test expects the download from port 1 on the loopback address to fail.
        await update.TriggerVersionUpdateAsync("http://127.0.0.1:1/client.pkg", false);
        var (success, error) = await update.StartUpdatingAsync();

        Assert.False(success);
        Assert.NotNull(error.Message);
        // The handler sees Available on the trigger, then Downloading, then Error.
        Assert.Equal([UpdateClientState.Available, UpdateClientState.Downloading, UpdateClientState.Error], states);
        // The failed download leaves no file in the folder.
        Assert.Empty(Directory.GetFiles(folder));
        Directory.Delete(folder, true);
    }
}
