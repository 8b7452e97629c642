namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Url;

public class ValidateUrlContractLogic : IncomingContractLogic<UrlContract>
{
    public ValidateUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    /// <summary>
    /// True when a profile could be added from the URL as it stands (format, and no collective
    /// controlling the profiles); otherwise the user-friendly error.
    /// </summary>
    public override async Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        var profiles = await context.StatusProvider.SetupLogic.ListProfilesAsync().ConfigureAwait(false);
        try
        {
            UrlFormatter.ValidateControllerUrl(Contract.Url, profiles.Select(profile => profile.ConfiguringCollective), out _);
            return true;
        }
        catch (UrlException e)
        {
            throw new ErrorMessageException(e.UserFriendlyError);
        }
    }
}
