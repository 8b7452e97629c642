namespace Client.Tests.App;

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
}
