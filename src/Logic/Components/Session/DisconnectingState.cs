namespace Shared.Client.Logic.Components.Session;

using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// Signing out: the session clears its sign-in and goes back to <see cref="LoggingInState"/>.
/// </summary>
public class DisconnectingState : SessionLogicState
{
    public DisconnectingState(SessionLogic sessionLogic) : base(sessionLogic)
    {
    }

    public override ConnectionStatus ConnectionStatus
    {
        get => ConnectionStatus.Disconnecting;
        set { }
    }

    public override Task ProcessAsync(Time currentTime) => Logic.ProcessDisconnectingAsync();

    protected override bool IsValidTransition(IInternalState newState) => newState is LoggingInState;
}
