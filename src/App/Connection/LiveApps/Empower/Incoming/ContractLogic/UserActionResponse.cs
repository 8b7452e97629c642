namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

/// <summary>
/// Hands a UI answer to the pending prompt it is meant for (by id, or the first of a type for the
/// sign-in prompts that the UI answers without an id) and returns whether it was taken; the outcome
/// reaches the UI in the state. Fails when no such prompt is pending.
/// </summary>
internal static class UserActionResponse
{
    public static Task<object?> AnswerAsync(EmpowerIncomingContractLogic context, string? id, UserActionAnswerKind kind, string? text = null) =>
        AnswerAsync(context, id == null ? null : context.StatusProvider.GetUserActionFromId(id), kind, text);

    public static Task<object?> AnswerFirstAsync(EmpowerIncomingContractLogic context, string typePrefix, UserActionAnswerKind kind, string? text = null) =>
        AnswerAsync(context, context.StatusProvider.GetPendingConsumerActions().OfType<IUserAction>().FirstOrDefault(action => action.Type.StartsWith(typePrefix, StringComparison.Ordinal)), kind, text);

    /// <summary>
    /// Hands a sign-in request to the pending sign-in prompt and returns the prompt's id.
    /// </summary>
    public static Task<object?> SubmitLoginAsync(EmpowerIncomingContractLogic context, LoginRequest request)
    {
        var loginAction = context.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction()
                          ?? throw new ErrorMessageException(DisplayMessages.LoginFailed);
        loginAction.Submit(request);
        context.StatusProvider.SendCurrentState();
        return Task.FromResult<object?>(loginAction.Id);
    }

    private static async Task<object?> AnswerAsync(EmpowerIncomingContractLogic context, IUserAction? action, UserActionAnswerKind kind, string? text)
    {
        if (action == null)
        {
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }

        var taken = await action.AnswerAsync(new UserActionAnswer(kind, text)).ConfigureAwait(false);
        context.StatusProvider.SendCurrentState();
        return taken;
    }
}
