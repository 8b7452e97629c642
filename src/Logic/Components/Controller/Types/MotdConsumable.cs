namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The controller's message of the day, to be shown to the user.
/// </summary>
public class MotdConsumable : IConsumable
{
    private MotdConsumable(string? host, string messageOfTheDay, bool fullScreen)
    {
        Host = host;
        MessageOfTheDay = messageOfTheDay;
        FullScreen = fullScreen;
    }

    public string? Host { get; }

    public string MessageOfTheDay { get; }

    public bool FullScreen { get; }

    public static MotdConsumable GetFullScreen(string? host, string messageOfTheDay) => new(host, messageOfTheDay, true);
}
