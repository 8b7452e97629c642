namespace Shared.Client.Logic.Components.Session;

using Shared.Base.Types;

public class LoggingInState : SessionLogicState
{
    public LoggingInState(SessionLogic sessionLogic) : base(sessionLogic)
    {
    }

    public override Task ProcessAsync(Time currentTime) => throw new NotImplementedException();

    protected override bool IsValidTransition(IInternalState newState) => throw new NotImplementedException();
}
