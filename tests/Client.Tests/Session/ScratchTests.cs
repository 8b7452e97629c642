namespace Client.Tests.Session;

using Client.Tests.Support;

public class ScratchTests
{
    [Fact]
    public async Task Scratch()
    {
        var url = Environment.GetEnvironmentVariable("H3_URL");
        if (url == null) return;
        await using var host = await ServiceHost.StartAsync();
        await host.InvokeAsync("readyAsync", false);
        var r = await host.InvokeAsync<object>("setProvidedUrlAsync", url);
        Console.WriteLine("setProvidedUrl: " + r);
        await Task.Delay(2000);
        await host.InvokeAsync<object>("loginCredentialsAsync", "alice", "wrong", false, false);
        await Task.Delay(2000);
        await host.InvokeAsync<object>("loginCredentialsAsync", "alice", "alice-password", true, false);
        await Task.Delay(3000);
        await host.InvokeAsync("suspendAsync");
        await Task.Delay(1000);
        await host.InvokeAsync("resume");
        await Task.Delay(1000);
        await host.InvokeAsync("logout");
        await Task.Delay(1500);
        foreach (var n in host.Notifications)
            Console.WriteLine(n.Method + " " + (n.Arguments.Length > 0 ? n.Argument.ToString() : ""));
        Console.WriteLine(File.ReadAllText(Path.Combine(host.DataFolder, "secure-storage.json")));
        Console.WriteLine(File.ReadAllText(Path.Combine(host.DataFolder, "logs", "client.log")));
    }
}
