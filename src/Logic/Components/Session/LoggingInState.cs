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
        ConnectionStatus = ConnectionStatus.Idle;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        // A resume writes Connecting on whatever state is current; signed out it stays Idle.
        ConnectionStatus = ConnectionStatus.Idle;
        await Logic.ProcessLoggingInAsync(currentTime).ConfigureAwait(false);
    }

    protected override bool IsValidTransition(IInternalState newState) => newState is LoggedInState;
}
