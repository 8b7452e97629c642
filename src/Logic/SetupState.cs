/*
 * Setup state of the business logic: each processing tick runs the logic's setup processing, and
 * profile is the only allowed next state.
 */
namespace Shared.Client.Logic;

using Shared.Base.Types;

internal sealed class SetupState : BusinessLogicState
{
    public SetupState(BusinessLogic businessLogic)
        : base(businessLogic) {}

    protected override Boolean IsValidTransition(IInternalState newState) => newState is ProfileState;

    public override async Task ProcessAsync(Time currentTime) => await this.Logic.ProcessSetupAsync(currentTime);

    public override String ToString() => "setup";
}
