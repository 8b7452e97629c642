/*
 * Runs the program's SessionLogic against fakes, with the test ticking it. TestSession wires real
 * login, connected-logic and status components over fake storage, settings and platform, plus a
 * Fake IControllerApi whose answers write into the shared TokenProvider. Each test submits
 * credentials to the pending login action and ticks until a condition holds. It then checks
 * messages, tokens, storage calls and connection status.
 */
namespace Client.Tests.Session;

using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Telemetry;

/// <summary>
/// A session of the program's own <see cref="SessionLogic"/>, ticked by the test, over a
/// controller link whose answers the test sets (a fake <see cref="IControllerApi"/>).
/// </summary>
public class SessionLogicTests
{
    [Fact]
    public async Task NoEntitlementShowsItsMessageAndClearsTheTokens()
    {
        var session = await TestSession.StartAsync(entitled: false);

        var action = await session.SignInAsync(until: () => session.LoginAction?.ErrorMessage != null);

        // With no entitlement tokens the session shows NoEntitlementToken, clears both token sets
        // and goes back to Idle.
        Assert.Equal(DisplayMessages.NoEntitlementToken, action!.ErrorMessage!.Message);
        Assert.Null(session.Tokens.ClaimsToken);
        Assert.Null(session.Tokens.AuthorizationData);
        Assert.Equal(ConnectionStatus.Idle, session.Logic.ConnectionStatus);
    }

    [Fact]
    public async Task ASecondLogoutBeforeTheNextTickWins()
    {
        var session = await TestSession.StartAsync(entitled: true);
        await session.SignInAsync(until: () => session.Logic.ConnectionStatus == ConnectionStatus.Connected);
        // Cleared so that only calls made during the logouts are checked.
        session.Storage.ClearCalls();

        session.Logic.Logout(false, new ErrorMessage("first"));
        session.Logic.Logout(true);
        // The logout requests take effect while ticking, not inside the Logout calls.
        await session.TickAsync();
        await session.TickAsync();

        // The second asked to remove the credentials and to show no message.
        Assert.Contains(nameof(ISecureStorage.RemoveOidcRefreshTokenAsync), session.Storage.Calls);
        Assert.NotNull(session.LoginAction);
        Assert.Null(session.LoginAction!.ErrorMessage);
        Assert.Equal(ConnectionStatus.Idle, session.Logic.ConnectionStatus);
    }

    private sealed class TestSession
    {
        public SessionLogic Logic { get; private set; }

        /// <summary>
        /// The same TokenProvider goes to both controller APIs and to SessionLogic, and the fake
        /// controller's answers write into it, so the test sees the tokens the session sees.
        /// </summary>
        public TokenProvider Tokens { get; } = new();

        public Fake<ISecureStorage> Storage { get; } = Fake<ISecureStorage>.Create();

        /// <summary>
        /// The first pending login action, or null when none is pending.
        /// </summary>
        public LoginAction? LoginAction => Logic.ActionCenter.GetPendingConsumerActions().FindFirstLoginAction();

        public static async Task<TestSession> StartAsync(bool entitled)
        {
            // Setup and the log package handlers work in a fresh temporary folder.
            var folder = Directory.CreateTempSubdirectory("session-tests-").FullName;
            var session = new TestSession();
            var tokens = session.Tokens;
            // Property getters are faked by their accessor names, and TimeoutSettings gets its
            // default values.
            var settings = Fake<ISettingsManager>.Create().On("get_TimeoutSettings", _ => new TimeoutSettings()).On("get_Profile", _ => "profile");
            var platform = Fake<IPlatformTools>.Create().On("get_ShouldIBeRunning", _ => true);
            var systemInformation = Fake<ISystemInformationProvider>.Create().Object;
            var versionUpdate = Fake<IVersionUpdateLogic>.Create().Object;
            var certificates = Fake<ICertificateProvider>.Create().Object;
            // Names the provider local, of type Credentials. A claims update sets alice's claims
            // token, an entitlement update returns one token or none, and a certificate update
            // reports success.
            var controller = Fake<IControllerApi>.Create()
                .On(nameof(IControllerApi.FetchIdentityProviderByNameAsync), _ => Task.FromResult(new ProviderNameObject { Name = "local", Type = "Credentials" }))
                .On(nameof(IControllerApi.UpdateClaimsTokenAsync), _ =>
                {
                    tokens.ClaimsToken = new ClaimsToken { Token = "claims", Info = new ClaimsTokenInfo { Username = "alice", DistinguishedName = "CN=alice" } };
                    return Task.FromResult(new PostAuthenticationResponse());
                })
                .On(nameof(IControllerApi.UpdateEntitlementTokensAsync), _ =>
                {
                    var authorization = new AuthorizationData { Tokens = entitled ? [new EntitlementToken()] : [], SiteEntitlements = [] };
                    // When not entitled, the reply holds no tokens and AuthorizationData is left
                    // null.
                    tokens.AuthorizationData = entitled ? authorization : null;
                    return Task.FromResult(authorization);
                })
                .On(nameof(IControllerApi.UpdateVpnCertificateAsync), _ => Task.FromResult(true));

            var setup = new Setup(folder, settings.Object);
            var appSettings = new AppSettings { Setup = setup, CryptoKey = "key" };
            var statusProvider = new StatusProvider(new SetupLogic(setup, settings.Object, () => null), new LogPackageHandler(folder), settings.Object,
                session.Storage.Object, systemInformation, versionUpdate, appSettings, new SessionCollection(setup));
            var identityProvider = new CredentialProvider(new ProviderNameObject { Name = "local", Type = "Credentials" });
            var profile = new Profile("test", new ControllerUrl(new Uri("https://127.0.0.1:1/"), null), null, identityProvider);
            var actionCenter = new ActionCenter();
            // The login API wraps the fake controller, so sign-in goes through the answers above.
            var controllerLoginApi = new ControllerLoginApi(controller.Object, certificates, session.Storage.Object, tokens, false);
            var controllerApi = new ControllerApi(session.Storage.Object, systemInformation, certificates, tokens, setup, new DeviceClaimsHandler(), new OverrideSrcIpProvider(), 1);
            session.Logic = await SessionLogic.CreateAsync(actionCenter, profile, tokens, new DeviceClaimsHandler(),
                new LoginLogicFactory(controllerLoginApi, actionCenter, session.Storage.Object, "profile", "key", null),
                new ConnectedLogicFactory(controllerApi, tokens, certificates, new DeviceClaimsHandler(), new LogPackageHandler(folder)), new AppConfiguration(settings.Object, session.Storage.Object, platform.Object),
                versionUpdate, statusProvider, new SessionDetailsHandler(), certificates, ClientType.Desktop, controllerApi, controllerLoginApi, new SessionTelemetryScope("test"));
            return session;
        }

        public Task TickAsync() => Logic.ProcessAsync(Time.GetTimeInSecondsSinceStart());

        /// <summary>
        /// Answers the sign-in prompt with a password and ticks until the condition holds.
        /// </summary>
        public async Task<LoginAction?> SignInAsync(Func<bool> until)
        {
            // One tick first, so the login prompt exists before Submit is called.
            await TickAsync();
            LoginAction!.Submit(new LoginRequest("alice", "password", false, false, "key"));
            // The wait is limited to ten seconds of wall-clock time, with a tick every 20 ms.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!until())
            {
                Assert.True(DateTime.UtcNow < deadline, "The session did not get there in time.");
                await Task.Delay(20);
                await TickAsync();
            }

            // Returns whatever login action is pending once the condition holds, which may be
            // null.
            return LoginAction;
        }
    }
}
