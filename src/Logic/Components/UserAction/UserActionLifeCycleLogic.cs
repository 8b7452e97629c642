namespace Shared.Client.Logic.Components.UserAction;

using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;

/// <summary>
/// The requests for user interaction of a signed-in session (password warning, message of the day,
/// token renewal ...), kept until they are answered or withdrawn.
/// </summary>
public class UserActionLifeCycleLogic
{
    private readonly List<IConsumable> _consumables = new();

    public Task ConsumeAsync(IConsumable consumable)
    {
        Log.Debug($"Consuming '{consumable.GetType().Name}'.");
        lock (_consumables)
        {
            _consumables.Add(consumable);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes over every consumable of the list and empties it, so none is consumed twice.
    /// </summary>
    public async Task ConsumeAsync(List<IConsumable> consumables)
    {
        foreach (var consumable in consumables)
        {
            await ConsumeAsync(consumable).ConfigureAwait(false);
        }

        consumables.Clear();
    }

    public Task RemoveRequestsAsync(Type consumableType)
    {
        lock (_consumables)
        {
            _consumables.RemoveAll(consumableType.IsInstanceOfType);
        }

        return Task.CompletedTask;
    }

    public Task TokenRenewalResultAsync(object? result)
    {
        Log.Debug($"Token renewal result: {result ?? "none"}.");
        return Task.CompletedTask;
    }

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider) => new(identityProvider);

    public Task ProcessAsync() => Task.CompletedTask;

    public ValueTask DisposeAsync()
    {
        lock (_consumables)
        {
            _consumables.Clear();
        }

        return ValueTask.CompletedTask;
    }
}
