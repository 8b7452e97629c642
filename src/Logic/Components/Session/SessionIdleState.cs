namespace Shared.Client.Logic.Components.Session;

using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// The state of a session being created; it only leaves for signing in.
/// </summary>
public class SessionIdleState : SessionLogicState
{
    public SessionIdleState(SessionLogic sessionLogic) : base(sessionLogic)
    {
    }

    public override ConnectionStatus ConnectionStatus
    {
        get => ConnectionStatus.Idle;
        set { }
    }

    public override Task ProcessAsync(Time currentTime) => Task.CompletedTask;

    protected override bool IsValidTransition(IInternalState newState) => newState is LoggingInState;
}
