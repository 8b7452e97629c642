namespace Shared.Client.Logic.Components.Ui.Interfaces;

using Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// A pending action raised inside a session that the UI answers by its id.
/// </summary>
public interface IUserAction : IAction
{
    /// <summary>
    /// Runs the UI's answer; true when it was taken (the action is then done or moved on), false
    /// when it was refused (its error tells why) or does not apply to this action.
    /// </summary>
    Task<bool> AnswerAsync(UserActionAnswer answer);
}
