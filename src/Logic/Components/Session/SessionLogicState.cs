namespace Shared.Client.Logic.Components.Session;

using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// A state of <see cref="SessionLogic"/>; its connection status is what the UI shows for the
/// session while it is in this state.
/// </summary>
public abstract class SessionLogicState : InternalState<SessionLogic>
{
    public SessionLogicState(SessionLogic sessionLogic) : base(sessionLogic)
    {
    }

    /// <summary>
    /// Signed out states keep theirs: a resume writes Connecting on whatever state is current.
    /// </summary>
    public virtual ConnectionStatus ConnectionStatus { get; set; }

    public override string ToString() => GetType().Name;
}
