namespace Client.Tests.UserActions;

using Shared.Client.Resources;
using static UserActionServiceTests;
using static Client.Tests.Support.ServiceHost;

/// <summary>
/// The security key as second factor at sign-in: its PIN is asked for, back leads to the key's
/// prompt, a wrong PIN keeps the PIN prompt with its error, and a key other than the user's
/// registered one is refused.
/// </summary>
public class Fido2Tests
{
    [Fact]
    public async Task SignInWithASecurityKeyAndItsPin()
    {
        await using var collective = await StartCollectiveAsync();
        await using var host = await StartAtPromptAsync(collective, "local", "LoginCredentials");
        UseKey(host, "1234");

        await host.InvokeAsync<string>("loginCredentialsAsync", "gina", "gina-password", false, false);
        await WaitForStateAsync(host, s => Action(s, "LoginMfaFido2") != null);
        await host.InvokeAsync<bool>("loginMfaFido2Async");
        var pin = Action(await WaitForStateAsync(host, s => Action(s, "LoginMfaFido2Pin") != null), "LoginMfaFido2Pin")!.Value;

        // Back from the PIN prompt leads to the prompt it was opened from.
        host.ClearNotifications();
        Assert.True(await host.InvokeAsync<bool>("triggerUserActionBackAsync", pin.GetProperty("id").GetString()));
        await WaitForStateAsync(host, s => Action(s, "LoginMfaFido2") != null);
        await host.InvokeAsync<bool>("loginMfaFido2Async");
        await WaitForStateAsync(host, s => Action(s, "LoginMfaFido2Pin") != null);
        await host.InvokeAsync<bool>("loginMfaFido2PinAsync", "1234");

        Assert.Equal("gina", (await WaitForStateAsync(host, s => Status(s) == "Connected")).GetProperty("username").GetString());
        Assert.NotNull(collective.Server.Data.Users.Find(user => user.Name == "gina")!.Fido2PublicKey);
    }

    [Fact]
    public async Task AWrongPinKeepsThePinPromptAndAnotherKeyIsRefused()
    {
        await using var collective = await StartCollectiveAsync();
        await using var host = await StartAtPromptAsync(collective, "local", "LoginCredentials");
        UseKey(host, "1234");
        await host.InvokeAsync<string>("loginCredentialsAsync", "hank", "hank-password", false, false);
        await WaitForStateAsync(host, s => Action(s, "LoginMfaFido2") != null);
        await host.InvokeAsync<bool>("loginMfaFido2Async");
        await WaitForStateAsync(host, s => Action(s, "LoginMfaFido2Pin") != null);

        await host.InvokeAsync<bool>("loginMfaFido2PinAsync", "9999");
        var state = await WaitForStateAsync(host, s => Action(s, "LoginMfaFido2Pin")?.GetProperty("error").GetString() != null);
        Assert.Equal(I18NHelper.Localize("InvalidPin"), Action(state, "LoginMfaFido2Pin")!.Value.GetProperty("error").GetString());

        // The right PIN signs, but hank's registered key is another one.
        host.ClearNotifications();
        await host.InvokeAsync<bool>("loginMfaFido2PinAsync", "1234");
        state = await WaitForStateAsync(host, s => Action(s, "LoginMfaFido2Pin")?.GetProperty("error").GetString() == I18NHelper.Localize("Fido2Rejected"));
        Assert.Equal("Idle", Status(state));
    }

    /// <summary>The client's security key, under a PIN.</summary>
    private static void UseKey(Support.ServiceHost host, string pin) =>
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(host.DataFolder, "certificates")).FullName, "security-key.json"), $"{{\"pin\":\"{pin}\"}}");
}
