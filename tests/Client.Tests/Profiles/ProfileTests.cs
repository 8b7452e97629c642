/*
 * Drives the client service in a ServiceHost over JSON-RPC by method name, against in-process
 * TestCollective servers. Tests read state from currentState notifications, waiting for one whose
 * argument matches a predicate. They clear notifications before each step so that an older state
 * cannot satisfy the next wait. Failures reach the test as RemoteInvocationException, and most are
 * compared by their whole message against DisplayMessages constants. The cases cover adding,
 * switching, removing and persisting profiles, URL and CA fingerprint errors, admin-controlled
 * profiles, one-time approval, removing the last profile, and failover between collectives of one
 * group.
 */
namespace Client.Tests.Profiles;

using System.Text.Json;
using System.Text.Json.Nodes;
using Client.Tests.Controller;
using Client.Tests.Support;
using Collective;
using Shared.Client.Resources;
using StreamJsonRpc;

using static Client.Tests.Support.ServiceHost;

public class ProfileTests
{
    [Fact]
    public async Task AProfileUrlAddsAndSelectsTheProfile()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var host = await ServiceHost.StartAsync();
        // Tests that wait for currentState call readyAsync first, while the error-only tests skip
        // it.
        await host.InvokeAsync("readyAsync", false);

        Assert.True(await host.InvokeAsync<bool>("validateUrlAsync", collective.ProfileUrl));
        var id = await host.InvokeAsync<string>("setProvidedUrlAsync", collective.ProfileUrl);

        var state = await WaitForSelectedAsync(host, id);
        var profile = Assert.Single(state.GetProperty("profiles").EnumerateArray());
        Assert.Equal("127.0.0.1-local", profile.GetProperty("name").GetString());
    }

    [Fact]
    public async Task ProfilesAreSwitchedRemovedAndKeptOverARestart()
    {
        await using var first = await TestCollective.StartAsync();
        await using var second = await TestCollective.StartAsync();
        await using var host = await ServiceHost.StartAsync();
        await host.InvokeAsync("readyAsync", false);
        var firstId = await host.InvokeAsync<string>("setProvidedUrlAsync", first.ProfileUrl);
        // Another host name: the client keeps one CA per controller host.
        var secondId = await host.InvokeAsync<string>("setMimeUrlAsync", second.ProfileUrl.Replace("127.0.0.1", "localhost"), false);
        // Adding the second profile selects it, so the test waits for that selection before
        // switching back.
        await WaitForSelectedAsync(host, secondId);

        // Clearing first means only a state sent after the switch can satisfy the wait, not an
        // earlier one that already selected firstId.
        host.ClearNotifications();
        await host.InvokeAsync("setProfileAsync", firstId);
        await WaitForSelectedAsync(host, firstId);

        host.ClearNotifications();
        Assert.True(await host.InvokeAsync<bool>("removeProfileAsync", secondId));
        // Removal is seen as a state that lists exactly one profile.
        await host.WaitForNotificationAsync("currentState", n => n.Argument.GetProperty("profiles").GetArrayLength() == 1);
        await host.InvokeAsync("abortProfileSelectionAsync");

        // After the restart the host must again hold firstId as its single, selected profile, so
        // the profile and its selection were kept on disk.
        await host.RestartAsync();
        await host.InvokeAsync("readyAsync", false);
        var state = await WaitForSelectedAsync(host, firstId);
        Assert.Equal(firstId, Assert.Single(state.GetProperty("profiles").EnumerateArray()).GetProperty("id").GetString());
    }

    [Fact]
    public async Task AUrlThatCannotGiveAProfileReachesTheUiAsItsError()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var host = await ServiceHost.StartAsync();
        var server = collective.Server;

        await AssertErrorAsync(DisplayMessages.InvalidControllerUrl, host.InvokeAsync("setProvidedUrlAsync", "https://127.0.0.1/?idp=local"));
        // A non-https scheme is refused as an invalid controller URL, and validateUrlAsync reports
        // it the same way as setProvidedUrlAsync.
        await AssertErrorAsync(DisplayMessages.InvalidControllerUrl, host.InvokeAsync("validateUrlAsync", "ftp://127.0.0.1/"));
        await AssertErrorAsync(DisplayMessages.InvalidIdentityProvider, host.InvokeAsync("setProvidedUrlAsync", server.ProfileUrl("nobody")));
        // Pointing the path at a provider endpoint instead of the controller root gives
        // NotAController.
        await AssertErrorAsync(DisplayMessages.NotAController, host.InvokeAsync("setProvidedUrlAsync", collective.ProfileUrl.Replace("/?", "/identity-providers/local/?")));
        await server.DisposeAsync();
        // Once the server is gone the error is not a DisplayMessages constant, so only its prefix
        // is checked.
        var error = await Assert.ThrowsAsync<RemoteInvocationException>(() => host.InvokeAsync("setProvidedUrlAsync", collective.ProfileUrl));
        Assert.StartsWith("Could not connect to the controller", error.Message);
    }

    [Fact]
    public async Task TheCaIsAcceptedByItsCurrentOrNextFingerprintOnly()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var host = await ServiceHost.StartAsync();
        var server = collective.Server;
        // A 64-character fingerprint that matches no CA.
        var other = new string('a', 64);

        // A wrong fingerprint is refused both alone and paired with a wrong next fingerprint. It
        // is accepted only when nextFingerprint matches the server's CA.
        await AssertErrorAsync(DisplayMessages.InvalidCertificateError, host.InvokeAsync("setProvidedUrlAsync", server.ProfileUrl("local", other)));
        await AssertErrorAsync(DisplayMessages.InvalidCertificateError, host.InvokeAsync("setProvidedUrlAsync", server.ProfileUrl("local", other) + "&nextFingerprint=" + new string('b', 64)));
        var id = await host.InvokeAsync<string>("setProvidedUrlAsync", server.ProfileUrl("local", other) + "&nextFingerprint=" + server.Ca.Fingerprint);

        await WaitForSelectedAsync(host, id);
        var stored = JsonDocument.Parse(File.ReadAllText(Path.Combine(host.DataFolder, "profiles.json"))).RootElement;
        // The stored profile records the CA's actual fingerprint, not the wrong one passed as
        // current.
        Assert.Equal(server.Ca.Fingerprint, stored.GetProperty("profiles")[0].GetProperty("caFingerprint").GetString());
    }

    [Fact]
    public async Task NoProfileIsAddedWhileACollectiveControlsTheProfiles()
    {
        await using var collective = await TestCollective.StartAsync();
        // profiles.json is written before the host starts, so the host loads a profile whose
        // configuringCollective is set, and that blocks both validating and adding URLs.
        var dataFolder = Directory.CreateTempSubdirectory("client-tests-").FullName;
        File.WriteAllText(Path.Combine(dataFolder, "profiles.json"), JsonSerializer.Serialize(new
        {
            profiles = new[] { new { id = "configured", name = "Configured", controllerUrl = collective.Server.ControllerUrl.ToString(), configuringCollective = collective.Server.Ca.Fingerprint } },
        }));
        await using var host = await ServiceHost.StartAsync(dataFolder);

        await AssertErrorAsync(DisplayMessages.ProfilesControlledByAdmin, host.InvokeAsync("validateUrlAsync", collective.ProfileUrl));
        await AssertErrorAsync(DisplayMessages.ProfilesControlledByAdmin, host.InvokeAsync("setProvidedUrlAsync", collective.ProfileUrl));
        // This folder belongs to no TestCollective, so the test deletes it itself.
        Directory.Delete(dataFolder, true);
    }

    [Fact]
    public async Task AProfileLinkThatSignsInByItselfIsApprovedOnce()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var host = await ServiceHost.StartAsync();
        await host.InvokeAsync<string>("setMimeUrlAsync", collective.ProfileUrl, true);

        // The first check returns true and consumes the approval, and the second returns false.
        Assert.True(await host.InvokeAsync<bool>("verifyUserApprovalAsync"));
        Assert.False(await host.InvokeAsync<bool>("verifyUserApprovalAsync"));
    }

    [Fact]
    public async Task RemovingTheLastProfileEndsItsSessionAndPrompt()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var host = await ServiceHost.StartAsync();
        await host.InvokeAsync("readyAsync", false);
        var id = await host.InvokeAsync<string>("setProvidedUrlAsync", collective.ProfileUrl);
        // Waits until a sign-in prompt is pending, so that the removal has a prompt to end.
        await host.WaitForNotificationAsync("currentState", n => n.Argument.GetProperty("pendingActions").GetArrayLength() > 0);

        host.ClearNotifications();
        Assert.True(await host.InvokeAsync<bool>("removeProfileAsync", id));
        // The profile list and the pending actions must both be empty in the same state.
        await host.WaitForNotificationAsync("currentState", n => n.Argument.GetProperty("profiles").GetArrayLength() + n.Argument.GetProperty("pendingActions").GetArrayLength() == 0);
        // With no profile left, a credential login fails over RPC.
        await Assert.ThrowsAsync<RemoteInvocationException>(() => host.InvokeAsync("loginCredentialsAsync", "alice", "alice-password", false, false));
    }

    [Fact]
    public async Task LosingTheCollectiveMovesTheSessionToTheNextProfileOfItsGroupAndTheUserBack()
    {
        await using var a = await TestCollective.StartAsync();
        await using var b = await TestCollective.StartAsync();
        // B's site is renamed and B's first user is given that site, so Connected can tell which
        // collective serves the session.
        b.Server.Data.Sites[0].Name = "Site B";
        b.Server.Data.Users[0].Sites = ["Site B"];
        // The $$ raw string keeps single braces as JSON and interpolates only {{...}}. Both
        // profiles share the grouping corp, and B uses localhost because the client keeps one CA
        // per controller host.
        var profiles = $$"""[{"name": "Corp A", "url": "{{a.ProfileUrl}}", "grouping": "corp"}, {"name": "Corp B", "url": "{{b.ProfileUrl.Replace("127.0.0.1", "localhost")}}", "grouping": "corp"}]""";
        // A's data hands out these admin-controlled profiles, so after signing in to A the host
        // lists two.
        a.Server.Data.ProfileSettings = JsonNode.Parse($$"""{"controlledByAdmin": true, "force": true, "profiles": {{profiles}}}""")!.AsObject();
        await using var host = await ServiceHost.StartAsync();
        await host.InvokeAsync("readyAsync", false);
        var idA = await host.InvokeAsync<string>("setProvidedUrlAsync", a.ProfileUrl);
        await SignInAsync(host, s => s.GetProperty("profiles").GetArrayLength() == 2 && Connected(s, "Site A"));

        // After the tunnel's first deployment (a tunnel closing during one is not heard), A's
        // controller and gateway go away: once its site was missed for a minute and the group
        // waited a minute more, the session moves on to B (a minute later again when the DNS
        // check that guards the failover gets no answer in time).
        await Task.Delay(5000);
        // Cleared before A goes down, so the single failover flag counted below can only come from
        // this failover.
        host.ClearNotifications();
        await a.Server.DisposeAsync();
        // The 300-second limit covers only the wait for the next login prompt; after signing in
        // again the wait ends once the selection has left A.
        await SignInAsync(host, s => s.GetProperty("selectedProfile").GetString() != idA, 300);
        await WaitForStateAsync(host, s => Connected(s, "Site B"));
        // Exactly one state since the clear reports the failover as just completed.
        Assert.Single(host.Notifications, n => n.Method == "currentState" && n.Argument.GetProperty("collectiveFailoverJustCompleted").GetBoolean());

        // A is back and the user goes back to it (its credentials were remembered).
        await using var again = new CollectiveServer();
        // The new server reuses A's data folder and A's port, so A's stored profile URL reaches it
        // again.
        await again.StartAsync(a.Server.DataFolder, a.Server.ControllerUrl.Port);
        // After this call returns true, the session goes back to A and connects to Site A with no
        // new sign-in.
        Assert.True(await host.InvokeAsync<bool>("respondReconnectFallbackProfileAsync"));
        await WaitForStateAsync(host, s => s.GetProperty("selectedProfile").GetString() == idA && Connected(s, "Site A"));
    }

    /// <summary>
    /// Waits for a LoginCredentials prompt, clears the old states, submits alice's credentials and
    /// then waits for the given condition. The optional seconds value applies only to the first
    /// wait.
    /// </summary>
    private static async Task SignInAsync(ServiceHost host, Func<JsonElement, bool> until, int? seconds = null)
    {
        await WaitForStateAsync(host, s => s.GetProperty("pendingActions").EnumerateArray().Any(a => a.GetProperty("type").GetString() == "LoginCredentials"), seconds);
        host.ClearNotifications();
        await host.InvokeAsync<string>("loginCredentialsAsync", "alice", "alice-password", true, false);
        await WaitForStateAsync(host, until);
    }

    /// <summary>
    /// A state counts as connected to a site only when both the overall status and that site's
    /// entry are Connected.
    /// </summary>
    private static bool Connected(JsonElement state, string site) => state.GetProperty("connectionStatus").GetString() == "Connected"
        && state.GetProperty("sites").EnumerateArray().Any(s => s.GetProperty("name").GetString() == site && s.GetProperty("status").GetString() == "Connected");

    private static async Task<JsonElement> WaitForSelectedAsync(ServiceHost host, string id) =>
        (await host.WaitForNotificationAsync("currentState", n => n.Argument.GetProperty("selectedProfile").GetString() == id)).Argument;

    /// <summary>
    /// The whole message is compared, so the error text must equal the DisplayMessages constant
    /// exactly.
    /// </summary>
    private static async Task AssertErrorAsync(string message, Task call) =>
        Assert.Equal(message, (await Assert.ThrowsAsync<RemoteInvocationException>(() => call)).Message);
}
