namespace Shared.Client.Logic.Components.UserAction;

using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;

public class UserActionLifeCycleLogic
{
    public Task ConsumeAsync(IConsumable consumable) => throw new NotImplementedException();

    public Task ConsumeAsync(List<IConsumable> consumables) => throw new NotImplementedException();

    public Task RemoveRequestsAsync(Type consumableType) => throw new NotImplementedException();

    public Task TokenRenewalResultAsync(object? result) => throw new NotImplementedException();

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider) => throw new NotImplementedException();

    public Task ProcessAsync() => throw new NotImplementedException();

    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
