/*
 * Two asynchronous steps on an internal state: discard and prepare.
 */
namespace Shared.Base.Types;

public interface IStateLogic
{
    Task DiscardStateAsync(IInternalState internalState);

    Task PrepareStateAsync(IInternalState internalState);
}
