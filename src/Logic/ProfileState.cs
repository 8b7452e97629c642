/*
 * Profile state of the business logic: each processing tick runs the logic's profile processing,
 * and setup is the only allowed next state.
 */
namespace Shared.Client.Logic;

using Shared.Base.Types;

internal sealed class ProfileState : BusinessLogicState
{
    public ProfileState(BusinessLogic businessLogic)
        : base(businessLogic) {}

    protected override Boolean IsValidTransition(IInternalState newState) => newState is SetupState;

    public override async Task ProcessAsync(Time currentTime) => await this.Logic.ProcessProfileAsync(currentTime);

    public override String ToString() => "profile";
}
