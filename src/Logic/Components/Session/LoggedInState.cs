namespace Shared.Client.Logic.Components.Session;

using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

/// <summary>
/// Signed in: the session's sub logics run on every tick, and the status follows the sites: Connected
/// once all are connected, Connecting until then, PartiallyConnected when only some are after the
/// connecting timeout, Suspended while suspended. It only leaves for signing out.
/// </summary>
public class LoggedInState : SessionLogicState
{
    private readonly int _connectingStatusTimeout;
    private Time? _connectingSince;
    private bool _signinCompleted;

    public LoggedInState(SessionLogic sessionLogic, int connectingStatusTimeout) : base(sessionLogic)
    {
        _connectingStatusTimeout = connectingStatusTimeout;
        ConnectionStatus = ConnectionStatus.Connecting;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessSubLogicAsync(currentTime).ConfigureAwait(false);

        var previous = ConnectionStatus;
        ConnectionStatus = NextConnectionStatus(currentTime, out var connectingTimedOut);
        if (!_signinCompleted && (ConnectionStatus != ConnectionStatus.Connecting || connectingTimedOut))
        {
            _signinCompleted = true;
            Logic.CompleteSigninTelemetryForConnectionStatus(ConnectionStatus);
        }

        if (ConnectionStatus != previous)
        {
            Log.Info($"Connection status '{previous}' -> '{ConnectionStatus}'.");
            Logic.HandleConnectionStatusChanged();
        }
    }

    protected override bool IsValidTransition(IInternalState newState) => newState is DisconnectingState;

    private ConnectionStatus NextConnectionStatus(Time currentTime, out bool connectingTimedOut)
    {
        connectingTimedOut = false;
        if (Logic.IsSuspended)
        {
            _connectingSince = null;
            return ConnectionStatus.Suspended;
        }

        // Entering this state and a resume both set Connecting; the timeout counts from the first
        // tick that sees it.
        if (ConnectionStatus is ConnectionStatus.Connecting or ConnectionStatus.Suspended)
        {
            _connectingSince ??= currentTime;
        }
        else
        {
            _connectingSince = null;
        }

        var connectedSites = Logic.GetConnectedSites();
        if (connectedSites == SessionLogic.ConnectedSitesStatus.All)
        {
            _connectingSince = null;
            return ConnectionStatus.Connected;
        }

        connectingTimedOut = _connectingSince == null || (currentTime - _connectingSince.Value).Seconds >= _connectingStatusTimeout;
        if (!connectingTimedOut)
        {
            return ConnectionStatus.Connecting;
        }

        return connectedSites == SessionLogic.ConnectedSitesStatus.Partially ? ConnectionStatus.PartiallyConnected : ConnectionStatus.Connecting;
    }
}
