/*
 * Drives the client service over its JSON-RPC UI link through sign-in, a wrong password,
 * cancelling, suspend, resume, sign-out and remembered credentials. Each test starts its own
 * TestCollective and ServiceHost, and await using disposes both. StartAtPromptAsync brings a fresh
 * service to the credentials prompt. AnswerAsync clears the recorded notifications before it sends
 * credentials, so the wait that follows only matches currentState notifications that arrive after
 * that answer. LoginAction and LoginError read the state JSON, and Secrets reads the service's
 * secure-storage.json to check what was stored.
 */
namespace Client.Tests.Session;

using System.Text.Json;
using System.Text.Json.Nodes;
using Client.Tests.Controller;
using Client.Tests.Support;
using Shared.Client.Resources;
using static Client.Tests.Support.ServiceHost;

/// <summary>
/// Sign-in, cancel, sign-out, suspend and resume through the UI link, against the collective
/// stand-in (alice may reach a site).
/// </summary>
public class SessionServiceTests
{
    /// <summary>
    /// The expected error text comes from AuthenticationDisplayMessages rather than a literal, so
    /// these assertions follow that resource.
    /// </summary>
    private static readonly string AuthenticationFailed = new AuthenticationDisplayMessages().AuthenticationFailed;

    [Fact]
    public async Task AWrongPasswordShowsItsErrorAndTheRightOneSignsIn()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var host = await StartAtPromptAsync(collective);

        var error = await AnswerAsync(host, "wrong", s => LoginError(s) != null);
        Assert.Equal(AuthenticationFailed, LoginError(error));

        var state = await AnswerAsync(host, "alice-password", s => Status(s) == "Connected");
        // A successful sign-in leaves no pending action at all, so the credentials prompt is gone
        // as well.
        Assert.Empty(state.GetProperty("pendingActions").EnumerateArray());
        Assert.Equal("alice", state.GetProperty("username").GetString());
        Assert.Equal("Intranet", state.GetProperty("entitlements").GetProperty("Site A")[0].GetString());
        // Assert.Single requires exactly one stored client certificate after the first sign-in,
        // and its value must be a non-empty string.
        var certificate = Assert.Single(Secrets(host)["clientCertificates"]!.AsObject());
        Assert.False(string.IsNullOrEmpty(certificate.Value!.GetValue<string>()));
    }

    [Fact]
    public async Task CancellingAndClearingTheErrorKeepThePrompt()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var host = await StartAtPromptAsync(collective);
        await AnswerAsync(host, "wrong", s => LoginError(s) != null);

        host.ClearNotifications();
        Assert.True(await host.InvokeAsync<bool>("removeLoginErrorAsync"));
        // Removing the error keeps the LoginCredentials action in place; only its error property
        // becomes JSON null.
        await WaitForStateAsync(host, s => LoginAction(s) is { } action && action.GetProperty("error").ValueKind == JsonValueKind.Null);

        host.ClearNotifications();
        await host.InvokeAsync<string>("loginCredentialsAsync", "alice", "alice-password", false, false);
        Assert.True(await host.InvokeAsync<bool>("cancelLoginAsync"));
        // The fixed pause gives a late state from the cancelled attempt time to arrive, and the
        // check below covers only this window.
        await Task.Delay(1500);
        Assert.DoesNotContain(host.Notifications, n => n.Method == "currentState" && Status(n.Argument) != "Idle");
        // The last recorded state must still carry the credentials prompt.
        Assert.NotNull(LoginAction(host.Notifications.Last(n => n.Method == "currentState").Argument));
    }

    [Fact]
    public async Task SuspendResumeAndSignOut()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var host = await StartAtPromptAsync(collective);
        await AnswerAsync(host, "alice-password", s => Status(s) == "Connected");

        host.ClearNotifications();
        await host.InvokeAsync("suspendAsync");
        await WaitForStateAsync(host, s => Status(s) == "Suspended" && s.GetProperty("suspended").GetBoolean());

        host.ClearNotifications();
        await host.InvokeAsync("resume");
        await WaitForStateAsync(host, s => Status(s) == "Connected" && !s.GetProperty("suspended").GetBoolean());

        host.ClearNotifications();
        await host.InvokeAsync("logout");
        await WaitForStateAsync(host, s => Status(s) == "Idle" && LoginAction(s) != null);
    }

    [Fact]
    public async Task RememberedCredentialsSignInAgainAfterARestartUntilSignedOut()
    {
        await using var collective = await TestCollective.StartAsync();
        await using var host = await StartAtPromptAsync(collective);
        await AnswerAsync(host, "alice-password", s => Status(s) == "Connected", rememberMe: true);

        // Auto login withdrawn: the prompt stays, and the dropped sign-in leaves no user.
        await host.RestartAsync();
        // StartAtPromptAsync passes false here, and this call passes true; after the second
        // restart below, the service reaches Connected without credentials being sent.
        await host.InvokeAsync("readyAsync", true);
        await WaitForStateAsync(host, s => LoginAction(s) != null);
        // The test expects false, then no state other than Idle within a second, and a null
        // username in the last state.
        Assert.False(await host.InvokeAsync<bool>("cancelAutoLoginAsync"));
        await Task.Delay(1000);
        Assert.DoesNotContain(host.Notifications, n => n.Method == "currentState" && Status(n.Argument) != "Idle");
        Assert.Equal(JsonValueKind.Null, host.Notifications.Last(n => n.Method == "currentState").Argument.GetProperty("username").ValueKind);

        await host.RestartAsync();
        await host.InvokeAsync("readyAsync", true);
        // The remembered credentials still sign in on this restart, so cancelling the earlier
        // attempt did not erase them.
        await WaitForStateAsync(host, s => Status(s) == "Connected");

        host.ClearNotifications();
        await host.InvokeAsync("logout");
        await WaitForStateAsync(host, s => LoginAction(s) != null);
        // Signing out empties the stored credentials object, so the stored-credential answer below
        // has nothing to use and fails with the usual authentication error.
        Assert.Empty(Secrets(host)["credentials"]!.AsObject());
        var error = await AnswerAsync(host, "", s => LoginError(s) != null, useStoredCredentials: true);
        Assert.Equal(AuthenticationFailed, LoginError(error));
    }

    private static async Task<ServiceHost> StartAtPromptAsync(TestCollective collective)
    {
        var host = await ServiceHost.StartAsync();
        await host.InvokeAsync("readyAsync", false);
        await host.InvokeAsync<string>("setProvidedUrlAsync", collective.ProfileUrl);
        await WaitForStateAsync(host, s => LoginAction(s) != null);
        return host;
    }

    private static async Task<JsonElement> AnswerAsync(ServiceHost host, string password, Func<JsonElement, bool> until, bool rememberMe = false, bool useStoredCredentials = false)
    {
        host.ClearNotifications();
        // The user name is always alice; the two flags are rememberMe and useStoredCredentials, in
        // that order.
        await host.InvokeAsync<string>("loginCredentialsAsync", "alice", password, rememberMe, useStoredCredentials);
        return await WaitForStateAsync(host, until);
    }

    private static JsonElement? LoginAction(JsonElement state) => Action(state, "LoginCredentials");

    /// <summary>
    /// GetString returns null for a JSON null, so a null result means either no prompt or a prompt
    /// with no error; a prompt without an error property would throw.
    /// </summary>
    private static string? LoginError(JsonElement state) => LoginAction(state)?.GetProperty("error").GetString();

    /// <summary>
    /// The file is read again on every call, so each call sees what is on disk at that moment.
    /// </summary>
    private static JsonObject Secrets(ServiceHost host) => JsonNode.Parse(File.ReadAllText(Path.Combine(host.DataFolder, "secure-storage.json")))!.AsObject();
}
