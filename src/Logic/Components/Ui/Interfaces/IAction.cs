namespace Shared.Client.Logic.Components.Ui.Interfaces;

using Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// Something pending that the UI shows to the user: an id to answer it by, a type name that tells
/// the UI which prompt to show, a text and the error of the last attempt (null when none).
/// </summary>
public interface IAction
{
    string Id { get; }

    string Type { get; }

    string? Text { get; }

    ErrorMessage? ErrorMessage { get; }
}
