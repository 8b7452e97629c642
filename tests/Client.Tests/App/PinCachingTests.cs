namespace Client.Tests.App;

using System.Text.Json.Nodes;
using static Client.Tests.UserActions.UserActionServiceTests;
using static Client.Tests.Support.ServiceHost;

public class PinCachingTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task WithPinCachingOffARenewalAsksForThePinAgain(bool turnedOffWhenSignedIn)
    {
        await using var collective = await StartCollectiveAsync();
        await using var host = await StartAtPromptAsync(collective, "certs", "LoginCertificate");
        // With the flag false, caching is off from the start. With it true, caching is on for the
        // sign-in, so the later call that turns it off is what must drop the cached PIN.
        await host.InvokeAsync<bool>("setPinCachingAsync", turnedOffWhenSignedIn);
        await host.InvokeAsync<string>("loginCertificateAsync", AddCertificate(collective, host, "carol", "1234"));
        await WaitForStateAsync(host, s => Action(s, "LoginCertificatePin") != null);
        await host.InvokeAsync<bool>("loginCertificatePinAsync", "1234");
        await WaitForStateAsync(host, s => Status(s) == "Connected");
        if (turnedOffWhenSignedIn)
        {
            // Turning caching off drops the PIN cached for the selected profile.
            Assert.False(await host.InvokeAsync<bool>("setPinCachingAsync", false));
        }

        // The gateway ends the session's claims: renewing them takes the PIN again.
        await collective.Server.Gateways!.SendToClientsAsync("session-removed", new JsonObject { ["reason"] = "ended" });
        // The renewal's id is read from its pending action and passed back to accept it. The test
        // ends once the renewal's own PIN prompt appears.
        var renewal = Action(await WaitForStateAsync(host, s => Action(s, "RenewCertificate") != null), "RenewCertificate")!.Value.GetProperty("id").GetString();
        Assert.True(await host.InvokeAsync<bool>("respondRenewCertificateAsync", renewal));
        await WaitForStateAsync(host, s => Action(s, "RenewCertificatePin") != null);
    }
}
