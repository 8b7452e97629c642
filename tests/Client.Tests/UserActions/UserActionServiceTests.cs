namespace Client.Tests.UserActions;

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Client.Tests.Controller;
using Client.Tests.Support;
using Collective;
using Collective.Controller;
using static Client.Tests.Support.ServiceHost;

/// <summary>
/// Sign-in through the browser (SAML), with a certificate and with a second factor, and answering a
/// prompt of the session, through the UI link against the collective stand-in.
/// </summary>
public class UserActionServiceTests
{
    /// <summary>
    /// The secret given to dave and later set on alice; codes are computed from it with the current
    /// 30-second step.
    /// </summary>
    internal const string TotpSecret = "JBFHX9CSUMMI2IFV";

    [Fact]
    public async Task SignInThroughTheBrowser()
    {
        await using var collective = await StartCollectiveAsync();
        // erin's on-boarding code, answered at the code prompt below.
        collective.Server.Data.Users.Find(user => user.Name == "erin")!.OnBoardingOtp = "123456";
        await using var host = await StartAtPromptAsync(collective, "sso", "LoginSaml");

        await host.InvokeAsync<string>("loginSamlAsync");
        // The host hands the browser sign-in link out as a samlLink notification.
        var link = (await host.WaitForNotificationAsync("samlLink")).Argument.GetString()!;
        // The browser is built with the collective's CA.
        using var browser = new SamlBrowser(collective.Server.Ca);
        // A wrong password is refused with 401, and the same link still works with the right one.
        Assert.Equal(HttpStatusCode.Unauthorized, await browser.SignInAsync(link, "erin", "wrong"));
        Assert.Equal(HttpStatusCode.OK, await browser.SignInAsync(link, "erin", "erin-password"));
        await WaitForStateAsync(host, s => Action(s, "LoginMfaCode") != null);
        await host.InvokeAsync<bool>("loginMfaCodeAsync", "123456");

        var state = await WaitForStateAsync(host, s => Status(s) == "Connected");
        Assert.Equal("erin", state.GetProperty("username").GetString());

        // The device is on-boarded: signing in again asks for no code.
        host.ClearNotifications();
        // Notifications were cleared first so the wait below sees the prompt pushed after logout.
        await host.InvokeAsync("logout");
        await WaitForStateAsync(host, s => Action(s, "LoginSaml") != null);
        host.ClearNotifications();
        await host.InvokeAsync<string>("loginSamlAsync");
        Assert.Equal(HttpStatusCode.OK, await browser.SignInAsync((await host.WaitForNotificationAsync("samlLink")).Argument.GetString()!, "erin", "erin-password"));
        await WaitForStateAsync(host, s => Status(s) == "Connected");
        // None of the states pushed since the clear held a code prompt.
        Assert.DoesNotContain(host.Notifications, n => n.Method == "currentState" && Action(n.Argument, "LoginMfaCode") != null);
    }

    [Fact]
    public async Task ABrowserUserWithoutEntitlementsIsSignedInByTheOnBoardingCode()
    {
        await using var collective = await StartCollectiveAsync();
        var erin = collective.Server.Data.Users.Find(user => user.Name == "erin")!;
        (erin.OnBoardingOtp, erin.Sites) = ("123456", []);
        await using var host = await StartAtPromptAsync(collective, "sso", "LoginSaml");

        await host.InvokeAsync<string>("loginSamlAsync");
        using var browser = new SamlBrowser(collective.Server.Ca);
        Assert.Equal(HttpStatusCode.OK, await browser.SignInAsync((await host.WaitForNotificationAsync("samlLink")).Argument.GetString()!, "erin", "erin-password"));
        await WaitForStateAsync(host, s => Action(s, "LoginMfaCode") != null);
        await host.InvokeAsync<bool>("loginMfaCodeAsync", "123456");
        await WaitForStateAsync(host, s => Status(s) == "Connected");
    }

    [Fact]
    public async Task SignInWithACertificateAndItsPin()
    {
        await using var collective = await StartCollectiveAsync();
        await using var host = await StartAtPromptAsync(collective, "certs", "LoginCertificate");
        var thumbprint = AddCertificate(collective, host, "carol", "1234");
        // The refresh lists the stored certificates; the first is carol's.
        var certificates = await host.InvokeAsync<JsonElement>("loginCertificateRefreshAsync");
        Assert.Equal(thumbprint, certificates[0].GetProperty("thumbprint").GetString());

        await host.InvokeAsync<string>("loginCertificateAsync", thumbprint);
        await WaitForStateAsync(host, s => Action(s, "LoginCertificatePin") != null);
        await host.InvokeAsync<bool>("loginCertificatePinAsync", "1234");

        var state = await WaitForStateAsync(host, s => Status(s) == "Connected");
        Assert.Equal("carol", state.GetProperty("username").GetString());
    }

    [Fact]
    public async Task SignInWithASecondFactorCode()
    {
        await using var collective = await StartCollectiveAsync();
        await using var host = await StartAtPromptAsync(collective, "local", "LoginCredentials");

        await host.InvokeAsync<string>("loginCredentialsAsync", "dave", "dave-password", false, false);
        await WaitForStateAsync(host, s => Action(s, "LoginMfaCode") != null);
        // The step is Unix seconds divided by 30, so a time of 95 s gives step 3.
        await host.InvokeAsync<bool>("loginMfaCodeAsync", SignInRoutes.Totp(TotpSecret, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30));

        var state = await WaitForStateAsync(host, s => Status(s) == "Connected");
        Assert.Equal("dave", state.GetProperty("username").GetString());
    }

    [Fact]
    public async Task ASecondFactorAskedForInTheSessionRenewsItsClaimsOrSignsOutWhenRefused()
    {
        // Each pass starts a new collective and host: once accepted, once refused.
        foreach (var refused in new[] { false, true })
        {
            await using var collective = await StartCollectiveAsync();
            await using var host = await StartAtPromptAsync(collective, "local", "LoginCredentials");
            await host.InvokeAsync<string>("loginCredentialsAsync", "alice", "alice-password", true, false);
            await WaitForStateAsync(host, s => Status(s) == "Connected");
            (collective.Server.Data.Users[0].Mfa, collective.Server.Data.Users[0].TotpSecret) = ("Totp", TotpSecret);

            // The gateway ends the session's claims; the controller asks for a second factor to renew them.
            await collective.Server.Gateways!.SendToClientsAsync("session-removed", new System.Text.Json.Nodes.JsonObject { ["reason"] = "ended" });
            // The prompt id is needed to answer it through respondMfaCodeAsync.
            var id = Action(await WaitForStateAsync(host, s => Action(s, "Mfa") != null), "Mfa")!.Value.GetProperty("id").GetString();
            // A wrong code returns false and leaves an error on the prompt.
            Assert.False(await host.InvokeAsync<bool>("respondMfaCodeAsync", id, "000000"));
            await WaitForStateAsync(host, s => Action(s, "Mfa")?.GetProperty("error").GetString() != null);

            host.ClearNotifications();
            // With 1 the client ends back at the credentials prompt, with 20 it stays connected
            // and the prompt closes.
            collective.Server.Data.MaxApiVersion = refused ? 1 : 20;
            Assert.True(await host.InvokeAsync<bool>("respondMfaCodeAsync", id, SignInRoutes.Totp(TotpSecret, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30)));
            await WaitForStateAsync(host, s => refused ? Action(s, "LoginCredentials") != null : Status(s) == "Connected" && Action(s, "Mfa") == null);
        }
    }

    [Fact]
    public async Task TheMessageOfTheDayIsConfirmed()
    {
        await using var collective = await StartCollectiveAsync();
        await using var host = await StartAtPromptAsync(collective, "local", "LoginCredentials");

        await host.InvokeAsync<string>("loginCredentialsAsync", "alice", "alice-password", false, false);
        // The message is asked for after sign-in with the collective's text.
        var motd = Action(await WaitForStateAsync(host, s => Action(s, "MessageOfTheDay") != null), "MessageOfTheDay")!.Value;
        Assert.Equal("Welcome", motd.GetProperty("text").GetString());

        host.ClearNotifications();
        Assert.True(await host.InvokeAsync<bool>("respondMotdAsync", motd.GetProperty("id").GetString()));
        await WaitForStateAsync(host, s => Action(s, "MessageOfTheDay") == null);

        // Confirmed, it is not shown again; a changed one is.
        foreach (var (message, shown) in new[] { ("Welcome", false), ("Welcome back", true) })
        {
            // Set before logout so the next sign-in receives it.
            collective.Server.Data.MessageOfTheDay = message;
            host.ClearNotifications();
            await host.InvokeAsync("logout");
            await WaitForStateAsync(host, s => Action(s, "LoginCredentials") != null);
            host.ClearNotifications();
            await host.InvokeAsync<string>("loginCredentialsAsync", "alice", "alice-password", false, false);
            await WaitForStateAsync(host, s => Status(s) == "Connected");
            // Checks every state pushed since the last clear.
            Assert.Equal(shown, host.Notifications.Any(n => n.Method == "currentState" && Action(n.Argument, "MessageOfTheDay") != null));
        }
    }

    /// <summary>
    /// Three providers (local, sso as SAML, certs as certificate), seven users and one site with
    /// one gateway on 127.0.0.1.
    /// </summary>
    internal static Task<TestCollective> StartCollectiveAsync() => TestCollective.StartAsync(new CollectiveData
    {
        IdentityProviders = [new() { Id = Guid.NewGuid(), Name = "local" }, new() { Id = Guid.NewGuid(), Name = "sso", Type = "Saml" }, new() { Id = Guid.NewGuid(), Name = "certs", Type = "Certificate" }],
        Users =
        [
            new() { Name = "alice", Password = "alice-password", IdentityProvider = "local", Sites = ["Site A"] },
            new() { Name = "dave", Password = "dave-password", IdentityProvider = "local", Sites = ["Site A"], Mfa = "Totp", TotpSecret = TotpSecret },
            new() { Name = "frank", Password = "frank-password", IdentityProvider = "local", Sites = ["Site A"], Mfa = "Push" },
            new() { Name = "gina", Password = "gina-password", IdentityProvider = "local", Sites = ["Site A"], Mfa = "Fido2" },
            new() { Name = "hank", Password = "hank-password", IdentityProvider = "local", Sites = ["Site A"], Mfa = "Fido2", Fido2PublicKey = Convert.ToBase64String(ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo()) },
            new() { Name = "erin", Password = "erin-password", IdentityProvider = "sso", Sites = ["Site A"] },
            new() { Name = "carol", IdentityProvider = "certs", Sites = ["Site A"] },
        ],
        Sites = [new() { Id = Guid.NewGuid(), Name = "Site A", Routes = ["10.10.0.0/16"], Gateways = [new() { Name = "gateway-a1", Host = "127.0.0.1" }], Entitlements = [new() { Name = "Intranet" }] }],
        MessageOfTheDay = "Welcome",
    });

    internal static async Task<ServiceHost> StartAtPromptAsync(TestCollective collective, string provider, string promptType)
    {
        var host = await ServiceHost.StartAsync();
        // The host is made ready before the profile URL is set.
        await host.InvokeAsync("readyAsync", false);
        // The provider's profile URL from the collective leads the host to that provider's prompt.
        await host.InvokeAsync<string>("setProvidedUrlAsync", collective.Server.ProfileUrl(provider));
        await WaitForStateAsync(host, s => Action(s, promptType) != null);
        // Cleared so callers see only states pushed after the prompt.
        host.ClearNotifications();
        return host;
    }

    /// <summary>A certificate the collective's CA issued to the user, in the client's certificate store, its key under the PIN.</summary>
    internal static string AddCertificate(TestCollective collective, ServiceHost host, string user, string pin)
    {
        // A new 2048-bit RSA key for each certificate.
        using var key = RSA.Create(2048);
        // The CA signs the public key for CN=user, valid for one day.
        var pem = collective.Server.Ca.SignPublicKey(key.ExportSubjectPublicKeyInfoPem(), $"CN={user}", TimeSpan.FromDays(1));
        using var certificate = X509Certificate2.CreateFromPem(pem).CopyWithPrivateKey(key);
        var folder = Directory.CreateDirectory(Path.Combine(host.DataFolder, "certificates")).FullName;
        File.WriteAllText(Path.Combine(folder, $"{user}.pem"), pem);
        // The key goes only into the PKCS#12 file, protected by the PIN; the PEM holds just the
        // certificate.
        File.WriteAllBytes(Path.Combine(folder, $"{user}.p12"), certificate.Export(X509ContentType.Pkcs12, pin));
        // The thumbprint is how the UI methods select this certificate.
        return certificate.Thumbprint;
    }
}
