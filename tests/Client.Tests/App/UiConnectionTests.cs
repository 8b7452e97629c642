/*
 * Checks that readyAsync brings the state of a fresh service: idle, with no profiles and auto
 * start off. It then checks that quit ends the service's run with exit code 0 within the host's
 * timeout.
 */
namespace Client.Tests.App;

using Client.Tests.Support;

public class UiConnectionTests
{
    [Fact]
    public async Task ReadyBringsTheCurrentStateAndQuitEndsTheService()
    {
        await using var host = await ServiceHost.StartAsync();

        await host.InvokeAsync("readyAsync", false);

        var state = (await host.WaitForNotificationAsync("currentState")).Argument;
        Assert.Equal("Idle", state.GetProperty("connectionStatus").GetString());
        Assert.Equal(0, state.GetProperty("profiles").GetArrayLength());
        Assert.False(state.GetProperty("settings").GetProperty("autoStart").GetBoolean());

        await host.InvokeAsync("quit");
        Assert.Equal(0, await host.Run.WaitAsync(ServiceHost.Timeout));
    }
}
