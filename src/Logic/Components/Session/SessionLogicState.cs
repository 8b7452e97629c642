namespace Shared.Client.Logic.Components.Session;

using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui.Types;

public abstract class SessionLogicState : InternalState<SessionLogic>
{
    public SessionLogicState(SessionLogic sessionLogic) : base(sessionLogic)
    {
    }

    public ConnectionStatus ConnectionStatus { get; set; }
}
