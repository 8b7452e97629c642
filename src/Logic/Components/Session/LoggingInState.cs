namespace Shared.Client.Logic.Components.Session;

using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// Signed out: the sign-in prompt is pending until the login logic reports success. A sign-out
/// asked for here is refused, as there is nothing to sign out of.
/// </summary>
public class LoggingInState : SessionLogicState
{
    public LoggingInState(SessionLogic sessionLogic) : base(sessionLogic)
    {
    }

    public override ConnectionStatus ConnectionStatus
    {
        get => ConnectionStatus.Idle;
        set { }
    }

    public override Task ProcessAsync(Time currentTime) => Logic.ProcessLoggingInAsync(currentTime);

    protected override bool IsValidTransition(IInternalState newState) => newState is LoggedInState;
}
