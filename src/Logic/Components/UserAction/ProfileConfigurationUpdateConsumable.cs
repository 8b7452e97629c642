namespace Shared.Client.Logic.Components.UserAction;

using Shared.Client.Logic.Components.UserAction.Interfaces;

public class ProfileConfigurationUpdateConsumable : IConsumable
{
    public ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration)
    {
    }
}
