/*
 * Idle state of the business logic: it accepts a transition to any state and does nothing when
 * processed.
 */
namespace Shared.Client.Logic;

using Shared.Base.Types;

internal sealed class BusinessIdleState : BusinessLogicState
{
    public BusinessIdleState(BusinessLogic businessLogic)
        : base(businessLogic) {}

    protected override Boolean IsValidTransition(IInternalState newState) => true;

    public override Task ProcessAsync(Time currentTime) => Task.CompletedTask;

    public override String ToString() => "idle";
}
