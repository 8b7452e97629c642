/*
 * Checks how the four boolean settings are kept. A default client keeps them across a restart, and
 * a headless client keeps them only in memory. A web client hands them out as a blob in
 * storedSettings notifications and gets them back through readyAsync.
 */
namespace Client.Tests.App;

using System.Text.Json;
using Client.Tests.Support;

public class SettingsTests
{
    private static JsonElement Settings(Notification state) => state.Argument.GetProperty("settings");

    /// <summary>
    /// Blobs are Base64 of UTF-8 JSON, so decoding them lets a test look for a setting as plain
    /// text.
    /// </summary>
    private static string Decode(string blob) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(blob));

    /// <summary>
    /// True only when all four settings are true in the state, so waiting on it covers every setter
    /// called before it.
    /// </summary>
    private static bool AllSet(Notification state) =>
        new[] { "autoStart", "autoSaml", "pinCaching", "noIntroMessage" }.All(name => Settings(state).GetProperty(name).GetBoolean());

    [Fact]
    public async Task SettingsShowInTheStateAndSurviveARestart()
    {
        await using var host = await ServiceHost.StartAsync();
        await host.InvokeAsync("readyAsync", false);

        Assert.True(await host.InvokeAsync<bool>("setAutoStartAsync", true));
        Assert.True(await host.InvokeAsync<bool>("setAutoSamlAsync", true));
        Assert.True(await host.InvokeAsync<bool>("setPinCachingAsync", true));
        await host.InvokeAsync("setNoIntroMessage");
        await host.WaitForNotificationAsync("currentState", AllSet);

        await host.RestartAsync();
        // A new readyAsync brings a fresh state, which must still show all four settings on.
        await host.InvokeAsync("readyAsync", false);
        await host.WaitForNotificationAsync("currentState", AllSet);
    }

    [Fact]
    public async Task AServiceChangesSettingsInMemoryOnly()
    {
        await using var host = await ServiceHost.StartAsync(null, "--client-type", "headless");

        Assert.True(await host.InvokeAsync<bool>("setAutoStartAsync", true));

        await host.RestartAsync();
        await host.InvokeAsync("readyAsync", false);
        // False here means the value set before the restart was not kept.
        Assert.False(Settings(await host.WaitForNotificationAsync("currentState")).GetProperty("autoStart").GetBoolean());
    }

    [Fact]
    public async Task TheStoredBlobIsRestoredBeforeAutoSamlIsRead()
    {
        string blob;
        await using (var first = await ServiceHost.StartAsync(null, "--client-type", "web"))
        {
            await first.InvokeAsync("setAutoSamlAsync", true);
            // Waits for the first storedSettings whose decoded JSON has autoSaml true and keeps
            // that blob. An empty data folder on the second start then shows the value came from
            // the blob alone.
            blob = (await first.WaitForNotificationAsync("storedSettings", n => Decode(n.Argument.GetString()!).Contains("\"autoSaml\":true"))).Argument.GetString()!;
        }

        await using var second = await ServiceHost.StartAsync(null, "--client-type", "web");
        await second.InvokeAsync("readyAsync", false, blob);

        Assert.True(Settings(await second.WaitForNotificationAsync("currentState")).GetProperty("autoSaml").GetBoolean());
    }
}
