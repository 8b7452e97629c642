namespace Client.Tests.App;

using Client.Tests.Support;
using StreamJsonRpc;

public class WebClientTests
{
    [Fact]
    public async Task AWebClientIsRefusedTheGuardedCallsAndServedTheOthers()
    {
        await using var host = await ServiceHost.StartAsync(null, "--client-type", "web");

        var refused = await Assert.ThrowsAsync<RemoteInvocationException>(() => host.InvokeAsync("setAutoStartAsync", true));
        Assert.Equal(-10, refused.ErrorCode);

        Assert.True(await host.InvokeAsync<bool>("setAutoSamlAsync", true));
        var state = await host.WaitForNotificationAsync("currentState", n => n.Argument.GetProperty("settings").GetProperty("autoSaml").GetBoolean());
        Assert.False(state.Argument.GetProperty("settings").GetProperty("autoStart").GetBoolean());
        Assert.False(host.Run.IsCompleted);
    }
}
