namespace Shared.Client.Logic.Components.UserAction;

using Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// A profile configuration the controller pushed, applied once the user agrees.
/// </summary>
public class ProfileConfigurationUpdateConsumable : IConsumable
{
    public ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration)
    {
        ApplyProfileConfiguration = applyProfileConfiguration;
    }

    public Func<Task> ApplyProfileConfiguration { get; }
}
