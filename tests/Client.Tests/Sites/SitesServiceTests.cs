/*
 * Signs in through the UI link, then checks from the gateway side of TestCollective what the
 * connected client sends and how it handles gateway messages. SignInAsync only sends the
 * credentials, so each test itself waits for Site A to report Connected. Requests takes a snapshot
 * of the gateway's recorded requests, and JwtPayload decodes the tokens inside them. Site and
 * Prompt pick entries out of a currentState notification by name or by text.
 */
namespace Client.Tests.Sites;

using System.Text.Json;
using System.Text.Json.Nodes;
using Client.Tests.Controller;
using Client.Tests.Support;
using static Client.Tests.Support.ServiceHost;

/// <summary>
/// Sites connect through the stand-in gateways once alice signed in, and what a gateway sends
/// reaches the client, through the UI link and the real tunnel.
/// </summary>
public class SitesServiceTests
{
    [Fact]
    public async Task ASignedInSiteConnectsThroughItsGatewayAndLogsIn()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var host = await SignInAsync(collective);

        // Both the site entry and the session as a whole must report Connected.
        await WaitForStateAsync(host, s => Site(s)?.GetProperty("status").GetString() == "Connected" && s.GetProperty("connectionStatus").GetString() == "Connected");
        // Exactly one login request reached the gateway. It names Site A and carries an
        // entitlement token issued for that site.
        var login = Assert.Single(Requests(collective), r => r.Method == "login");
        Assert.Equal("Site A", login.Site);
        Assert.Equal("Site A", JwtPayload(login.Params["entitlementToken"])["siteInfo"]!["name"]!.GetValue<string>());
    }

    [Fact]
    public async Task ATokenRenewalFromTheGatewayBringsItANewClaimsToken()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var host = await SignInAsync(collective);
        await WaitForStateAsync(host, s => Site(s)?.GetProperty("status").GetString() == "Connected");
        // The tokenId of the claims token sent at login, used to tell a renewed token apart.
        var tokenId = JwtPayload(Requests(collective).Single(r => r.Method == "login").Params["claimsToken"])["tokenId"]!.GetValue<string>();

        // One response means that one connected client answered the renewal notification, and that
        // response must carry no error.
        var response = Assert.Single(await collective.Server.Gateways!.SendToClientsAsync("token-renewal-notification", new JsonObject { ["id"] = tokenId, ["timeLeft"] = 60 }));
        Assert.Null(response["error"]);

        // Polls every 100 ms for up to 10 seconds until an update-tokens request carries a claims
        // token with a different tokenId.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!Requests(collective).Any(r => r.Method == "update-tokens" && r.Params["claimsToken"] is { } jwt && JwtPayload(jwt)["tokenId"]!.GetValue<string>() != tokenId))
        {
            Assert.True(DateTime.UtcNow < deadline, "No update with a new claims token reached the gateway.");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task AMessageFromTheGatewayBecomesAPromptUntilAnswered()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var host = await SignInAsync(collective);
        await WaitForStateAsync(host, s => Site(s)?.GetProperty("status").GetString() == "Connected");

        await collective.Server.Gateways!.SendToClientsAsync("display-message", new JsonObject { ["message"] = "Update your system", ["actionIdentifier"] = "update-1" });
        // The gateway message shows up as a pending action with the same text.
        var state = await WaitForStateAsync(host, s => Prompt(s) != null);
        // Answering with the action's id removes the prompt in a later state.
        await host.InvokeAsync<object?>("respondMessageAsync", Prompt(state)!.Value.GetProperty("id").GetString());
        await WaitForStateAsync(host, s => Prompt(s) == null);
    }

    /// <summary>
    /// Casting to JsonElement? lets FirstOrDefault return null when nothing matches, instead of a
    /// default JsonElement.
    /// </summary>
    private static JsonElement? Prompt(JsonElement state) => state.GetProperty("pendingActions").EnumerateArray()
        .Cast<JsonElement?>().FirstOrDefault(action => action!.Value.GetProperty("text").GetString() == "Update your system");

    [Fact]
    public async Task AMessageLargerThanAControlPacketArrivesInFragments()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var host = await SignInAsync(collective);
        await WaitForStateAsync(host, s => Site(s)?.GetProperty("status").GetString() == "Connected");

        // Random text stays above 64 KiB after zlib, so the gateway must fragment it.
        var padding = Convert.ToBase64String(Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(b => (byte)b).ToArray(), 120_000));
        // The padding is 120,000 random bytes in Base64, which is 160,000 characters, and exactly
        // one client response is expected.
        var response = Assert.Single(await collective.Server.Gateways!.SendToClientsAsync("otel-config",
            new JsonObject { ["collectorIpv4"] = "127.0.0.1", ["collectorPort"] = 4317, ["padding"] = padding }));

        // Success requires a result property that is present and null. On failure, the assertion
        // message shows the whole response.
        Assert.True(response.TryGetPropertyValue("result", out var result) && result is null, response.ToJsonString());
    }

    private static async Task<ServiceHost> SignInAsync(TestCollective collective)
    {
        var host = await ServiceHost.StartAsync();
        await host.InvokeAsync("readyAsync", false);
        await host.InvokeAsync<string>("setProvidedUrlAsync", collective.ProfileUrl);
        // Waits for any pending action, not only a LoginCredentials one, before sending the
        // credentials.
        await WaitForStateAsync(host, s => s.GetProperty("pendingActions").GetArrayLength() > 0);
        await host.InvokeAsync<string>("loginCredentialsAsync", "alice", "alice-password", false, false);
        return host;
    }

    private static List<(string Site, string Method, JsonObject Params)> Requests(TestCollective collective)
    {
        // Copies the list under the same lock object that DeviceClaimsAsync takes, so callers
        // enumerate a snapshot.
        lock (collective.Server.Gateways!.Requests)
        {
            return collective.Server.Gateways.Requests.ToList();
        }
    }

    /// <summary>
    /// Null when Site A is not yet in the state's sites array.
    /// </summary>
    private static JsonElement? Site(JsonElement state) =>
        state.GetProperty("sites").EnumerateArray().Cast<JsonElement?>().FirstOrDefault(site => site!.Value.GetProperty("name").GetString() == "Site A");
}
