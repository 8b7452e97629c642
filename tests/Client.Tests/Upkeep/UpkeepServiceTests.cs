/*
 * Exercises a signed-in service against TestCollective as time passes and as the UI calls it. It
 * covers token renewal, pushed profile settings, inactivity sign-out, app shortcuts, entitlements
 * and logs, client updates, on-demand device claims and a move to the controller's next CA. Tests
 * change collective.Server.Data before or after sign-in to change what the controller serves.
 * RestartAsync saves that data and restarts the collective on the same port, so the client keeps
 * its URL. SignInAsync takes a fresh service through the prompt to a Connected state and can also
 * wait for an extra condition.
 */
namespace Client.Tests.Upkeep;

using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Client.Tests.Controller;
using Client.Tests.Support;
using Collective;
using StreamJsonRpc;
using static Client.Tests.Support.ServiceHost;

/// <summary>
/// A signed-in session as time passes and as the UI uses it, through the UI link against the
/// collective stand-in (alice may reach Site A with the entitlement Intranet).
/// </summary>
public class UpkeepServiceTests
{
    [Fact]
    public async Task TokensAreRenewedBeforeTheyExpire()
    {
        await using var collective = await TestCollective.StartAsync();
        // rememberMe lets the restart below sign in again without sending credentials.
        await using var host = await SignInAsync(collective, rememberMe: true);

        // Signed in again after a restart, with short-lived tokens: the first sign-in made and
        // stored the VPN key pair, which can take longer to make than such a claims token lives.
        collective.Server.Data.ClaimsTokenSeconds = 4;
        collective.Server.Data.EntitlementTokenSeconds = 4;
        await host.RestartAsync();
        // Passing true lets the remembered credentials sign in without a prompt, which the wait
        // for Connected requires.
        await host.InvokeAsync("readyAsync", true);
        await WaitForStateAsync(host, s => Status(s) == "Connected");

        // New entitlements only reach the client with new entitlement tokens; the second ones are
        // given after the first claims token expired, so only for a refreshed one.
        foreach (var name in new[] { "Wiki", "Mail" })
        {
            // The wait below passes only once the client holds tokens carrying this entitlement
            // name.
            collective.Server.Data.Sites[0].Entitlements = [new EntitlementEntry { Name = name }];
            var state = await WaitForStateAsync(host, s => Entitlement(s) == name);
            // Each change arrives while the session stays Connected with no pending action, so the
            // user was never asked to sign in again.
            Assert.Equal("Connected", Status(state));
            Assert.Empty(state.GetProperty("pendingActions").EnumerateArray());
        }
    }

    [Fact]
    public async Task APushedProfileConfigurationIsAppliedWhenTheUserAgrees()
    {
        await using var collective = await TestCollective.StartAsync();
        // With $$ the doubled braces interpolate ProfileUrl, while single braces stay literal
        // JSON.
        collective.Server.Data.ProfileSettings = JsonNode.Parse($$"""{"controlledByAdmin": true, "profiles": [{"name": "Managed", "url": "{{collective.ProfileUrl}}"}]}""")!.AsObject();
        // Besides Connected, sign-in also waits for the ProfileConfigurationUpdate action to
        // appear.
        await using var host = await SignInAsync(collective, untilState: s => Action(s, "ProfileConfigurationUpdate") != null);

        // Notifications are not cleared after SignInAsync, so this wait matches the state that is
        // already recorded.
        var id = Action(await WaitForStateAsync(host, s => Action(s, "ProfileConfigurationUpdate") != null), "ProfileConfigurationUpdate")!.Value.GetProperty("id").GetString();
        Assert.True(await host.InvokeAsync<bool>("respondProfileConfigurationUpdateAsync", id));
        // After the user agrees, the profile list is exactly the single Managed profile.
        await WaitForStateAsync(host, s => s.GetProperty("profiles").EnumerateArray().Select(p => p.GetProperty("name").GetString()).SequenceEqual(["Managed"]));
    }

    [Fact]
    public async Task WithoutUiCallsTheSessionIsSignedOutAfterTheInactivityTimeout()
    {
        await using var collective = await TestCollective.StartAsync();
        // A one-minute inactivity timeout, polled below for up to 80 seconds.
        collective.Server.Data.InactivityTimeoutMinutes = 1;
        await using var host = await SignInAsync(collective);

        var deadline = DateTime.UtcNow.AddSeconds(80);
        // Polls every half second until a login prompt's error mentions inactivity, in any letter
        // case.
        while (!host.Notifications.Any(n => n.Method == "currentState" && Action(n.Argument, "LoginCredentials")?.GetProperty("error").GetString() is { } error && error.Contains("inactiv", StringComparison.OrdinalIgnoreCase)))
        {
            Assert.True(DateTime.UtcNow < deadline, "No sign-out after the inactivity timeout.");
            await Task.Delay(500);
        }
    }

    [Fact]
    public async Task AnEntitledWebAppOpensAsAWebLinkAndAnUnsupportedOnePrompts()
    {
        await using var collective = await TestCollective.StartAsync();
        collective.Server.Data.Sites[0].Entitlements[0].AppShortcuts =
            [new JsonObject { ["name"] = "Wiki", ["url"] = "https://wiki.example/" }, new JsonObject { ["name"] = "Files", ["url"] = "ftp://files.example/" }];
        await using var host = await SignInAsync(collective);

        Assert.True(await host.InvokeAsync<bool>("appTriggeredAsync", "Intranet/Wiki"));
        // A web URL reaches the UI as a webLink notification that carries the URL.
        Assert.Equal("https://wiki.example/", (await host.WaitForNotificationAsync("webLink")).Argument.GetString());
        Assert.True(await host.InvokeAsync<bool>("appTriggeredAsync", "Intranet/Files"));
        // The ftp shortcut is accepted by the call but leads to an UnsupportedShortcut prompt.
        await WaitForStateAsync(host, s => Action(s, "UnsupportedShortcut") != null);
        var refused = await Assert.ThrowsAsync<RemoteInvocationException>(() => host.InvokeAsync<bool>("appTriggeredAsync", "Intranet/None"));
        // An unknown app id makes the call fail with a remote error of code -1.
        Assert.Equal(-1, refused.ErrorCode);
    }

    [Fact]
    public async Task EntitlementsAndLogsAreHandedOut()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var host = await SignInAsync(collective);

        var entitlements = await host.InvokeAsync<JsonElement>("getEntitlementsAsync");
        // Entitlements come keyed by site name, each with a list of named entitlements.
        Assert.Equal("Intranet", entitlements.GetProperty("Site A").GetProperty("entitlements")[0].GetProperty("name").GetString());

        var package = await host.InvokeAsync<string>("saveLogs");
        // saveLogs writes the package into the service's data folder and returns its path.
        Assert.Equal(Path.GetFullPath(host.DataFolder), Path.GetDirectoryName(package));
        using (var zip = ZipFile.OpenRead(package))
        {
            Assert.Contains(zip.Entries, entry => entry.Name == "entitlements.json");
            Assert.Contains(zip.Entries, entry => entry.Name == "apps.json");
        }

        // A gateway asks for the logs: they are uploaded to the controller.
        await collective.Server.Gateways!.SendToClientsAsync("send-logs", new JsonObject { ["id"] = "req-1", ["hostname"] = "gw" });
        // Polls up to 100 times at 100 ms, about ten seconds, for an uploaded file whose name
        // starts with the request id.
        var logs = Path.Combine(collective.Server.DataFolder, "logs");
        for (var i = 0; i < 100 && !(Directory.Exists(logs) && Directory.GetFiles(logs, "req-1-*").Length > 0); i++)
        {
            await Task.Delay(100);
        }

        // Exactly one upload for this request id is expected.
        Assert.Single(Directory.GetFiles(logs, "req-1-*"));
    }

    [Fact]
    public async Task AClientUpdateIsDownloadedWhenTheUserAgrees()
    {
        await using var collective = await TestCollective.StartAsync();
        Directory.CreateDirectory(Path.Combine(collective.Server.DataFolder, "client-update"));
        File.WriteAllText(Path.Combine(collective.Server.DataFolder, "client-update", "client-2.0.pkg"), "package");
        collective.Server.Data.ClientUpdateFile = "client-2.0.pkg";
        // Sign-in also waits for update.pending to become true.
        await using var host = await SignInAsync(collective, untilState: s => s.GetProperty("update").GetProperty("pending").GetBoolean());

        host.ClearNotifications();
        Assert.True(await host.InvokeAsync<bool>("respondClientUpdateAsync"));
        // When respondClientUpdateAsync returns, the downloaded package is already in the
        // service's updates folder with the content written above.
        Assert.Equal("package", File.ReadAllText(Path.Combine(host.DataFolder, "updates", "client-2.0.pkg")));
        // Notifications were cleared before the call, so this state comes after the response.
        var update = (await WaitForStateAsync(host, s => !s.GetProperty("update").GetProperty("isDownloading").GetBoolean())).GetProperty("update");
        Assert.False(update.GetProperty("hasError").GetBoolean());
        // The link ends with the path under which the collective holds the file.
        Assert.EndsWith("/client-update/client-2.0.pkg", update.GetProperty("updateLink").GetString());
    }

    [Fact]
    public async Task TheDeviceClaimsTheControllerAsksForReachTheGateway()
    {
        await using var collective = await TestCollective.StartAsync();
        // An unknown claim name is requested too, and the test expects the client to leave it out.
        collective.Server.Data.OnDemandClaims = ["hostname", "locale", "unknown"];
        await using var host = await SignInAsync(collective);

        var claims = await DeviceClaimsAsync(collective, "login");
        Assert.Equal(System.Net.Dns.GetHostName(), claims["hostname"]!.GetValue<string>());
        Assert.False(claims.ContainsKey("unknown"));

        // Another locale from the UI renews the claims the gateway holds.
        await host.InvokeAsync<object?>("systemInformationAsync", "fr-FR", "Linux", "device-1", new { }, "portal.example");
        // Sending system information with the locale fr-FR leads to an update-tokens request whose
        // device claims carry the new locale.
        Assert.Equal("fr-FR", (await DeviceClaimsAsync(collective, "update-tokens"))["locale"]!.GetValue<string>());
    }

    [Fact]
    public async Task TheClientMovesToTheNextCaOfTheController()
    {
        await using var collective = await TestCollective.StartAsync();
        collective.Server.Data.NextCa = true;
        collective.Server.Data.EntitlementTokenSeconds = 4;
        // The collective is restarted before sign-in so that it starts from these settings.
        await RestartAsync(collective);
        await using var host = await SignInAsync(collective);

        // The controller now shows a certificate of its next CA, which signs the tokens too: the
        // client moves to it, and the user renews the claims the new CA did not sign.
        collective.Server.Data.Sites[0].Entitlements = [new EntitlementEntry { Name = "Wiki" }];
        // Restarting with onNextCa moves the next CA's files into place as the CA.
        await RestartAsync(collective, onNextCa: true);
        var renewal = Action(await WaitForStateAsync(host, s => Action(s, "RenewCredentials") != null), "RenewCredentials")!.Value.GetProperty("id").GetString();
        // Answering the RenewCredentials prompt with the password lets the new entitlement arrive.
        Assert.True(await host.InvokeAsync<bool>("respondRenewCredentialsAsync", renewal, "alice-password"));
        await WaitForStateAsync(host, s => Entitlement(s) == "Wiki");
    }

    /// <summary>Starts the collective again on its port with its data as it is now.</summary>
    private static async Task RestartAsync(TestCollective collective, bool onNextCa = false)
    {
        var server = collective.Server;
        // The current data goes to collective.json before the server is disposed, so the restart
        // starts from the data as it is now.
        File.WriteAllText(Path.Combine(server.DataFolder, "collective.json"), JsonSerializer.Serialize(server.Data, CollectiveData.Json));
        await server.DisposeAsync();
        if (onNextCa)
        {
            // These copies overwrite the current CA certificate and key.
            File.Copy(Path.Combine(server.DataFolder, "next-ca.pem"), Path.Combine(server.DataFolder, "ca.pem"), true);
            File.Copy(Path.Combine(server.DataFolder, "next-ca.key"), Path.Combine(server.DataFolder, "ca.key"), true);
        }

        // Keeping the same port keeps the controller URL that the client already uses.
        await server.StartAsync(server.DataFolder, server.ControllerUrl.Port);
    }

    /// <summary>The device claims of the first request of this method the gateway got.</summary>
    private static async Task<JsonObject> DeviceClaimsAsync(TestCollective collective, string method)
    {
        JsonObject? request = null;
        // Tries up to 100 times, and the pause of 100 ms sits in the loop's iterator.
        for (var tries = 0; request == null && tries < 100; tries++, await Task.Delay(100))
        {
            lock (collective.Server.Gateways!.Requests)
            {
                // When nothing matches, FirstOrDefault yields a default tuple whose Params is
                // null, so request stays null and the polling continues.
                request = collective.Server.Gateways.Requests.FirstOrDefault(r => r.Method == method && r.Params["deviceClaimsToken"] != null).Params;
            }
        }

        // Decodes the device claims token of the found request's parameters.
        return ServiceHost.JwtPayload(request!["deviceClaimsToken"]);
    }

    private static async Task<ServiceHost> SignInAsync(TestCollective collective, Func<JsonElement, bool>? untilState = null, bool rememberMe = false)
    {
        var host = await ServiceHost.StartAsync();
        await host.InvokeAsync("readyAsync", false);
        await host.InvokeAsync<string>("setProvidedUrlAsync", collective.ProfileUrl);
        await WaitForStateAsync(host, s => Action(s, "LoginCredentials") != null);
        // Clearing here makes the Connected wait below match only states that come after the
        // credentials.
        host.ClearNotifications();
        await host.InvokeAsync<string>("loginCredentialsAsync", "alice", "alice-password", rememberMe, false);
        await WaitForStateAsync(host, s => Status(s) == "Connected" && (untilState == null || untilState(s)));
        return host;
    }

    /// <summary>
    /// Null when Site A has no entitlements in the state; otherwise the first entitlement name.
    /// </summary>
    private static string? Entitlement(JsonElement state) =>
        state.GetProperty("entitlements").TryGetProperty("Site A", out var site) && site.GetArrayLength() > 0 ? site[0].GetString() : null;
}
