/*
 * Checks the web client type. Some setters are refused with an RPC error while others work. A web
 * client signs in from a settings blob its UI passes to readyAsync, and on a new start signs in by
 * itself from the latest blob it was handed.
 */
namespace Client.Tests.App;

using System.Text;
using System.Text.Json.Nodes;
using Client.Tests.Controller;
using Client.Tests.Support;
using StreamJsonRpc;

public class WebClientTests
{
    [Fact]
    public async Task AWebClientIsRefusedTheGuardedCallsAndServedTheOthers()
    {
        await using var host = await ServiceHost.StartAsync(null, "--client-type", "web");

        var refused = await Assert.ThrowsAsync<RemoteInvocationException>(() => host.InvokeAsync("setAutoStartAsync", true));
        // The refusal comes back as a remote invocation error with code -10.
        Assert.Equal(-10, refused.ErrorCode);

        Assert.True(await host.InvokeAsync<bool>("setAutoSamlAsync", true));
        var state = await host.WaitForNotificationAsync("currentState", n => n.Argument.GetProperty("settings").GetProperty("autoSaml").GetBoolean());
        // autoStart stays false because its setter was refused, and the service keeps running.
        Assert.False(state.Argument.GetProperty("settings").GetProperty("autoStart").GetBoolean());
        Assert.False(host.Run.IsCompleted);
    }

    [Fact]
    public async Task AWebClientSignsInFromItsBlobAndByItselfFromItsLatestBlob()
    {
        await using var collective = await TestCollective.StartAsync();
        // The blob is Base64 of UTF-8 JSON that names only the collective's profile URL as the
        // controller.
        var blob = Convert.ToBase64String(Encoding.UTF8.GetBytes(new JsonObject { ["settings"] = new JsonObject { ["controllerUrl"] = collective.ProfileUrl } }.ToJsonString()));
        Func<Notification, bool> connected = n => n.Argument.GetProperty("connectionStatus").GetString() == "Connected";
        await using (var first = await ServiceHost.StartAsync(null, "--client-type", "web"))
        {
            await first.InvokeAsync("readyAsync", false, blob);
            // Waits until the state shows a pending action before answering it with credentials.
            await first.WaitForNotificationAsync("currentState", n => n.Argument.GetProperty("pendingActions").GetArrayLength() > 0);
            await first.InvokeAsync<string>("loginCredentialsAsync", "alice", "alice-password", true, false);
            await first.WaitForNotificationAsync("currentState", connected);
            // The last storedSettings blob is the one carried into the next start.
            blob = first.Notifications.Last(n => n.Method == "storedSettings").Argument.GetString()!;
        }

        // Another data folder: a web client's UI keeps its settings and secrets.
        await using var second = await ServiceHost.StartAsync(null, "--client-type", "web");
        // Unlike the first start, true here lets this client sign in with no login call at all.
        await second.InvokeAsync("readyAsync", true, blob);
        await second.WaitForNotificationAsync("currentState", connected);
    }
}
