/*
 * Base for states driven by a logic object: a transition first checks the subclass's rule, then
 * asks the logic to discard this state and prepare the new one.
 */
namespace Shared.Client.Logic;

using Shared.Base.Types;

public abstract class InternalState<T> : IInternalState
    where T : IStateLogic
{
    protected readonly T Logic;

    internal InternalState(T logic)
    {
        this.Logic = logic;
    }

    public async Task<Boolean> DoTransitionAsync(IInternalState newState)
    {
        if (!IsValidTransition(newState))
        {
            return false;
        }

        // A refused transition returns false before either call. Otherwise discarding finishes
        // before the new state is prepared.
        await this.Logic.DiscardStateAsync(this).ConfigureAwait(false);
        await this.Logic.PrepareStateAsync(newState);

        return true;
    }

    public abstract Task ProcessAsync(Time currentTime);

    protected abstract Boolean IsValidTransition(IInternalState newState);
}
