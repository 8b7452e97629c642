namespace Shared.Client.Logic;

using Shared.Base.Types;

public class BusinessLogic : IStateLogic
{
    public Task ProcessSetupAsync(Time currentTime) => throw new NotImplementedException();

    public Task ProcessProfileAsync(Time currentTime) => throw new NotImplementedException();

    public Task DiscardStateAsync(IInternalState internalState) => throw new NotImplementedException();

    public Task PrepareStateAsync(IInternalState internalState) => throw new NotImplementedException();
}
