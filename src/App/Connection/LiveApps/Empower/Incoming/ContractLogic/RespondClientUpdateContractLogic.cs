namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Exceptions;

public class RespondClientUpdateContractLogic : IncomingContractLogic<EmptyContract>
{
    public RespondClientUpdateContractLogic(EmptyContract contract) : base(contract)
    {
    }

    /// <summary>
    /// The user accepted the client update: it is downloaded. Fails with the reason it could not be.
    /// </summary>
    public override async Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var (success, error) = await context.StatusProvider.StartUpdatingAsync().ConfigureAwait(false);
        return success ? true : throw new ErrorMessageException(error?.Message ?? "The client update failed.");
    }
}
