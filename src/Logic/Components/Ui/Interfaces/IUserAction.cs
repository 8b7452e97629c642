namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// A pending action raised inside a session that the UI answers by its id.
/// </summary>
public interface IUserAction : IAction
{
}
