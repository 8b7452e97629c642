namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Ssl.Exceptions;

public class SetMimeUrlContractLogic : IncomingContractLogic<UrlContract>
{
    public SetMimeUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Adds the profile of the URL (checked at its controller) and selects it; returns its id. A
    /// URL that asks to sign in on its own (auto login) waits for the user's approval first.
    /// Failures reach the UI as the user-friendly error: invalid URL, invalid certificate, not a
    /// controller, unknown identity provider, connection error.
    /// </summary>
    public override async Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var statusProvider = context.StatusProvider;
        try
        {
            var profile = await statusProvider.SetupLogic.CreateNewProfileAsync(Contract.Url).ConfigureAwait(false);
            statusProvider.AppSettings.Setup.UserApprovalPending = Contract.AutoLogin;
            statusProvider.SendCurrentState();
            return profile.ExtractedId;
        }
        catch (IOException)
        {
            throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
        }
        catch (CertificateInvalidException)
        {
            throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
        }
    }
}
