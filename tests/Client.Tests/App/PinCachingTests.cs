namespace Client.Tests.App;

using System.Text.Json.Nodes;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.IdentityProviders;
using static Client.Tests.UserActions.UserActionJobTests;

public class PinCachingTests
{
    [Fact]
    public async Task TurningPinCachingOffDropsTheCachedPinOfTheSelectedProfile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var settings = new SettingsManager(folder, ClientType.Desktop);
            var setup = new Setup(folder, settings);
            var certificate = new SecureCertificate { Pin = "1234" };
            setup.SetProfile(new Profile("p", new ControllerUrl(new Uri("https://127.0.0.1"), null), null,
                new CertificateIdentityProvider(new ProviderNameObject { Name = "certificate" }) { SecureCertificate = certificate }));
            var statusProvider = new StatusProvider(new SetupLogic(setup, settings, () => null), new LogPackageHandler(folder), settings, new SecureStorage(folder, settings),
                new SystemInformationProvider("device"), new VersionUpdateLogic(folder, new SecureStorage(folder, settings)), new AppSettings { Setup = setup }, new SessionCollection(setup));
            var context = new EmpowerIncomingContractLogic(statusProvider);

            await new SetPinCachingContractLogic(new SetPinCachingContract { PinCaching = true }).ExecuteAsync(context);
            Assert.Equal("1234", certificate.Pin);

            Assert.Equal(false, await new SetPinCachingContractLogic(new SetPinCachingContract { PinCaching = false }).ExecuteAsync(context));
            Assert.Null(certificate.Pin);
            Assert.False(settings.PinCaching);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task WithPinCachingOffARenewalAsksForThePinAgain()
    {
        await using var collective = await StartCollectiveAsync();
        await using var host = await StartAtPromptAsync(collective, "certs", "LoginCertificate");
        await host.InvokeAsync<bool>("setPinCachingAsync", false);
        await host.InvokeAsync<string>("loginCertificateAsync", AddCertificate(collective, host, "carol", "1234"));
        await WaitForStateAsync(host, s => Action(s, "LoginCertificatePin") != null);
        await host.InvokeAsync<bool>("loginCertificatePinAsync", "1234");
        await WaitForStateAsync(host, s => Status(s) == "Connected");

        // The gateway ends the session's claims: renewing them takes the PIN again.
        await collective.Server.Gateways!.SendToClientsAsync("session-removed", new JsonObject { ["reason"] = "ended" });
        var renewal = Action(await WaitForStateAsync(host, s => Action(s, "RenewCertificate") != null), "RenewCertificate")!.Value.GetProperty("id").GetString();
        Assert.True(await host.InvokeAsync<bool>("respondRenewCertificateAsync", renewal));
        await WaitForStateAsync(host, s => Action(s, "RenewCertificatePin") != null);
    }
}
