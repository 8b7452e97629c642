/*
 * Clears the error on the first pending sign-in prompt and, only if there was one, pushes a fresh
 * current state to the connected UIs.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.Extensions;

public class RemoveLoginErrorContractLogic : IncomingContractLogic<RespondGenericContract>
{
    public RemoveLoginErrorContractLogic(RespondGenericContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Clears the error shown on the sign-in prompt; returns whether there was one.
    /// </summary>
    public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context)
    {
        // Null when no sign-in prompt is pending; the null-conditional access below then gives
        // false, so nothing is cleared or sent.
        var loginAction = context.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction();
        var hadError = loginAction?.ErrorMessage != null;
        if (hadError)
        {
            loginAction!.RemoveErrorMessage();
            // The state is resent only on an actual change, so a call on a prompt without an error
            // sends no notification.
            context.StatusProvider.SendCurrentState();
        }

        return Task.FromResult<object?>(hadError);
    }
}
