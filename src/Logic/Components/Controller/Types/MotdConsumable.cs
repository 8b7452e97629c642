namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Logic.Components.UserAction.Interfaces;

public class MotdConsumable : IConsumable
{
    public static MotdConsumable GetFullScreen(string? host, string messageOfTheDay) => throw new NotImplementedException();
}
