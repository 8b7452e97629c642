/*
 * Tests the prompt rules at two levels. The first two tests drive a running client host through
 * its UI link against a started collective and wait on the state it pushes. The others build an
 * ActionCenter and a UserActionLifeCycleLogic directly through Create, feed consumables into
 * ConsumeAsync and read back what is pending in the action center. The remedy handler is a fake
 * whose calls are configured per test, and the collective and host helpers come from
 * UserActionServiceTests.
 */
namespace Client.Tests.UserActions;

using System.Net.Http.Json;
using Client.Tests.Session;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using static UserActionServiceTests;
using static Client.Tests.Support.ServiceHost;

/// <summary>
/// The rules the prompts rest on: wrong answers keep the prompt with their error, cancel and back
/// return to the prompt before, a remedy's answer reaches the controller and closes its alternatives.
/// </summary>
public class UserActionLogicTests
{
    [Fact]
    public async Task AWrongSecondFactorShowsItsErrorAndKeepsThePromptAndPushIsApproved()
    {
        await using var collective = await StartCollectiveAsync();
        await using var host = await StartAtPromptAsync(collective, "local", "LoginCredentials");
        await host.InvokeAsync<string>("loginCredentialsAsync", "dave", "dave-password", false, false);
        // loginCredentialsAsync only starts sign-in, so the code prompt is awaited in the pushed
        // state before it is answered.
        await WaitForStateAsync(host, s => Action(s, "LoginMfaCode") != null);

        await host.InvokeAsync<bool>("loginMfaCodeAsync", "000000");
        // The prompt stays after a wrong code, so the wait is on its error field being set, not on
        // the prompt appearing.
        var state = await WaitForStateAsync(host, s => Action(s, "LoginMfaCode")?.GetProperty("error").GetString() != null);
        Assert.Equal(I18NHelper.Localize("InvalidOtp"), Action(state, "LoginMfaCode")!.Value.GetProperty("error").GetString());
        // After the wrong code the status is Idle, not Connected.
        Assert.Equal("Idle", Status(state));

        // Cancelling leaves the second factor for the first: push for frank.
        Assert.True(await host.InvokeAsync<bool>("cancelLoginAsync"));
        // Awaited so the next credentials call starts from the first prompt and not on top of the
        // code prompt.
        await WaitForStateAsync(host, s => Action(s, "LoginMfaCode") == null);
        await host.InvokeAsync<string>("loginCredentialsAsync", "frank", "frank-password", false, false);
        await WaitForStateAsync(host, s => Action(s, "LoginMfaPush") != null);
        await host.InvokeAsync<bool>("loginMfaPushAsync");
        // This second HttpClient acts as the phone that approves the push; it accepts any server
        // certificate so it can reach the local controller.
        using var phone = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        // Any answer other than OK is retried every 100 ms until the controller accepts the
        // approval; the loop has no bound of its own.
        while ((await phone.PostAsJsonAsync(new Uri(collective.Server.ControllerUrl, "push/approve"), new { username = "frank", approve = true })).StatusCode != System.Net.HttpStatusCode.OK)
        {
            await Task.Delay(100);
        }

        Assert.Equal("frank", (await WaitForStateAsync(host, s => Status(s) == "Connected")).GetProperty("username").GetString());
    }

    [Fact]
    public async Task ACancelledOrWrongPinReturnsToThePinPrompt()
    {
        await using var collective = await StartCollectiveAsync();
        // The "certs" provider is the certificate provider, so the host starts at the certificate
        // prompt.
        await using var host = await StartAtPromptAsync(collective, "certs", "LoginCertificate");
        // carol's certificate is stored under PIN 1234; the returned thumbprint selects it below.
        var thumbprint = AddCertificate(collective, host, "carol", "1234");

        await host.InvokeAsync<string>("loginCertificateAsync", thumbprint);
        await WaitForStateAsync(host, s => Action(s, "LoginCertificatePin") != null);
        Assert.True(await host.InvokeAsync<bool>("loginCertificatePinCancelAsync"));
        // After cancelling, the PIN prompt is gone and the certificate prompt is shown again.
        await WaitForStateAsync(host, s => Action(s, "LoginCertificatePin") == null && Action(s, "LoginCertificate") != null);

        // Clearing the recorded notifications makes the next wait see only states pushed from here
        // on, not the PIN prompt recorded earlier.
        host.ClearNotifications();
        await host.InvokeAsync<string>("loginCertificateAsync", thumbprint);
        await WaitForStateAsync(host, s => Action(s, "LoginCertificatePin") != null);
        await host.InvokeAsync<bool>("loginCertificatePinAsync", "9999");
        // A wrong PIN puts its error on the certificate prompt, not on the PIN prompt.
        var state = await WaitForStateAsync(host, s => Action(s, "LoginCertificate")?.GetProperty("error").GetString() != null);
        Assert.Equal(I18NHelper.Localize("InvalidPin"), Action(state, "LoginCertificate")!.Value.GetProperty("error").GetString());

        host.ClearNotifications();
        await host.InvokeAsync<string>("loginCertificateAsync", thumbprint);
        // The test ends once the PIN prompt comes back, showing the certificate can be chosen
        // again after a wrong PIN.
        await WaitForStateAsync(host, s => Action(s, "LoginCertificatePin") != null);
    }

    [Fact]
    public async Task ARemedyAnswerReachesTheControllerAndClosesItsAlternatives()
    {
        var otps = new List<string?>();
        // InitializeOtpSeedAsync reports success with a numeric NoSeed; ValidateOtpAsync records
        // "suffix:code" and accepts only 123456, failing otherwise with the InvalidOtp message.
        var handler = Fake<IRemedyActionHandler>.Create()
            .On(nameof(IRemedyActionHandler.InitializeOtpSeedAsync), _ => Task.FromResult<(bool, IOtpSeed)>((true, new NoSeed("numeric"))))
            .On(nameof(IRemedyActionHandler.ValidateOtpAsync), args =>
            {
                // The second argument of ValidateOtpAsync carries the code and the remedy's
                // properties.
                var info = (OtpRequestInformation)args[1]!;
                otps.Add($"{info.RemedyProperties.ClaimSuffix}:{info.Otp}");
                return info.Otp == "123456" ? Task.CompletedTask : Task.FromException(new ErrorMessageException(I18NHelper.Localize("InvalidOtp")));
            });
        var (actionCenter, logic) = Create(handler.Object);
        // All three consumables share these properties; "mfa" is the claim suffix recorded in
        // otps.
        var properties = new RemedyProperties("mfa", Guid.NewGuid(), "Code");
        // Both OTP remedies use id a1 and the reason uses a2, all in group g1.
        await logic.ConsumeAsync(new RemedyOtp("Enter your code", properties, "a1", "g1"), new ConsumableProperties());
        await logic.ConsumeAsync(new RemedyReason("Why?", properties, "a2", "g1"), new ConsumableProperties());
        await logic.ConsumeAsync(new RemedyOtp("Enter your code", properties, "a1", "g1"), new ConsumableProperties());
        // The first pending action is the OTP prompt; the count of 2 shows the repeated a1 did not
        // add a third action.
        var otp = Assert.IsAssignableFrom<UserAction>(actionCenter.GetPendingConsumerActions()[0]);
        Assert.Equal(2, actionCenter.GetPendingConsumerActions().Count);

        // The prompt is made active before it is answered.
        Assert.True(await actionCenter.SetActiveAsync(otp.Id, true));
        // The wrong code returns false and leaves the handler's error message on the prompt.
        Assert.False(await otp.AnswerAsync(new UserActionAnswer(UserActionAnswerKind.Code, "000000")));
        Assert.Equal(I18NHelper.Localize("InvalidOtp"), otp.ErrorMessage?.Message);
        // Back deactivates the prompt but keeps it pending.
        Assert.True(await actionCenter.BackAsync(otp.Id));
        Assert.False(otp.Active);

        // The inactive prompt can still be answered; the right code returns true.
        Assert.True(await otp.AnswerAsync(new UserActionAnswer(UserActionAnswerKind.Code, "123456")));
        // Both codes reached the handler in order, each with the "mfa" suffix.
        Assert.Equal(["mfa:000000", "mfa:123456"], otps);
        // Answering a1 also removed a2, its alternative in group g1.
        Assert.Empty(actionCenter.GetPendingConsumerActions());
    }

    [Fact]
    public async Task APasswordWarningOrProfileConfigurationIsReplacedAndWithdrawnByItsType()
    {
        var (actionCenter, logic) = Create(Fake<IRemedyActionHandler>.Create().Object);
        await logic.ConsumeAsync(new PasswordWarningConsumable("Expires in 3 days", null));
        await logic.ConsumeAsync(new PasswordWarningConsumable("Expires in 2 days", null));
        // The second warning replaced the first: one pending action with the newer text.
        Assert.Equal("Expires in 2 days", Assert.Single(actionCenter.GetPendingConsumerActions()).Text);

        // The warning is removed by the type PasswordExpirationAction, which is the action the
        // warning consumable became.
        await logic.RemoveRequestsAsync(typeof(PasswordExpirationAction));
        Assert.Empty(actionCenter.GetPendingConsumerActions());

        // Each callback appends its word, so "oldernewer" would mean both ran; exactly "newer"
        // shows only the replacing one did.
        var applied = "";
        await logic.ConsumeAsync(new ProfileConfigurationUpdateConsumable(() => Task.FromResult(applied += "older")));
        await logic.ConsumeAsync(new ProfileConfigurationUpdateConsumable(() => Task.FromResult(applied += "newer")));
        Assert.True(await ((UserAction)Assert.Single(actionCenter.GetPendingConsumerActions())).AnswerAsync(new UserActionAnswer(UserActionAnswerKind.Confirm, null)));
        Assert.Equal("newer", applied);
    }

    [Fact]
    public async Task APasswordRemedyOfAProviderThatCannotBeFetchedRaisesNoPrompt()
    {
        var (actionCenter, logic) = Create(Fake<IRemedyActionHandler>.Create().Object);
        // The handler fake has nothing configured here; the password remedy raises no pending
        // action when its provider cannot be fetched.
        await logic.ConsumeAsync(new RemedyEnterPassword("Enter your password", new RemedyProperties("pw", Guid.NewGuid(), "Password"), "p1"), new ConsumableProperties());
        Assert.Empty(actionCenter.GetPendingConsumerActions());
    }

    [Fact]
    public async Task RenewingCredentialsHandsThePasswordToTheProviderAndCompletesTheRenewal()
    {
        var (actionCenter, logic) = Create(Fake<IRemedyActionHandler>.Create().Object);
        var renewed = false;
        // The callback records that the renewal was completed.
        await logic.ConsumeAsync(new TokenRenewalConsumable(() => renewed = true));
        var prompt = (UserAction)Assert.Single(actionCenter.GetPendingConsumerActions());
        Assert.Equal("RenewCredentials", prompt.Type);

        // An empty password is refused and the prompt stays.
        Assert.False(await prompt.AnswerAsync(new UserActionAnswer(UserActionAnswerKind.Password, "")));
        Assert.True(await prompt.AnswerAsync(new UserActionAnswer(UserActionAnswerKind.Password, "new-password")));
        Assert.True(renewed);
        // The accepted password is written into the credential provider of _loginData, the same
        // instance the logic was built with.
        Assert.Equal("new-password", ((CredentialProvider)_loginData.IdentityProvider).Credentials?.Password);
        Assert.Empty(actionCenter.GetPendingConsumerActions());

        // Asked again, the controller refused that password.
        await logic.ConsumeAsync(new TokenRenewalConsumable(() => { }));
        Assert.Equal(DisplayMessages.InvalidPassword, ((UserAction)Assert.Single(actionCenter.GetPendingConsumerActions())).ErrorMessage?.Message);
    }

    /// <summary>
    /// Shared by Create with every logic built in a test, so the test can read back what the logic
    /// stored on the provider.
    /// </summary>
    private readonly LoginData _loginData = new()
    {
        ControllerUrl = new ControllerUrl(new Uri("https://127.0.0.1:1/"), null),
        IdentityProvider = new CredentialProvider(new ProviderNameObject { Id = Guid.NewGuid(), Name = "local", Type = "Credentials" }),
    };

    /// <summary>
    /// Each call gets a new ActionCenter; the token provider is a fake with nothing configured.
    /// </summary>
    private (ActionCenter, UserActionLifeCycleLogic) Create(IRemedyActionHandler handler)
    {
        var actionCenter = new ActionCenter();
        return (actionCenter, new UserActionLifeCycleLogic(actionCenter, handler, Fake<ITokenProvider>.Create().Object, _loginData));
    }
}
