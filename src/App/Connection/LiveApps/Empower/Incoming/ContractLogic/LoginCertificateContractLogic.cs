namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Login;

public class LoginCertificateContractLogic : IncomingContractLogic<LoginCertificateContract>
{
    public LoginCertificateContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Signs in with the certificate of the thumbprint (a PIN prompt comes first when its key needs
    /// one) and returns the prompt's id. Fails when no sign-in is pending.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) =>
        UserActionResponse.SubmitLoginAsync(context, new LoginRequest(null, null, false, false, null) { Thumbprint = Contract.Thumbprint });
}
