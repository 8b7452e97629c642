namespace Shared.Client.Logic.Components.UserAction;

using Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// An app shortcut that could not be launched; the user is told.
/// </summary>
public class UnsupportedShortcutConsumable : IConsumable
{
    public UnsupportedShortcutConsumable(string source)
    {
        Source = source;
    }

    public string Source { get; }
}
