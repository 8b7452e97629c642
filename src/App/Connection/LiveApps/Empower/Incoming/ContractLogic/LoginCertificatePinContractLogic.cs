namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Types;

public class LoginCertificatePinContractLogic : IncomingContractLogic<LoginCertificateContract>
{
    public LoginCertificatePinContractLogic(LoginCertificateContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Answers the certificate's PIN prompt: the PIN signs in, cancel returns to the certificate
    /// choice.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) => Contract.CancelPin
        ? UserActionResponse.AnswerFirstAsync(context, "LoginCertificatePin", UserActionAnswerKind.Cancel)
        : UserActionResponse.AnswerFirstAsync(context, "LoginCertificatePin", UserActionAnswerKind.CertificatePin, Contract.Pin);
}
