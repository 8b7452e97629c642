/*
 * Answers the pending prompt named by Id with the certificate PIN kind, and passes the contract's
 * Pin as the answer text.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Types;

public class RespondRenewCertificatePinContractLogic : IncomingContractLogic<RespondCertificatePinContract>
{
    public RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : base(contract)
    {
    }

    /// <summary>
    /// A null Pin is passed on as null text, and an unknown Id fails.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) => UserActionResponse.AnswerAsync(context, Contract.Id, UserActionAnswerKind.CertificatePin, Contract.Pin);
}
