namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

public class LoginCertificateContractLogic : IncomingContractLogic<LoginCertificateContract>
{
    public LoginCertificateContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Signs in with the certificate of the thumbprint (a PIN prompt comes first when its key needs
    /// one) and returns the prompt's id. Fails when no sign-in is pending.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var loginAction = context.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction()
                          ?? throw new ErrorMessageException(DisplayMessages.LoginFailed);
        loginAction.Submit(new LoginRequest(null, null, false, false, null) { Thumbprint = Contract.Thumbprint });
        context.StatusProvider.SendCurrentState();
        return Task.FromResult<object?>(loginAction.Id);
    }
}
