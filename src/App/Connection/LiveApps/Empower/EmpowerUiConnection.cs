/*
 * Each instance binds one UI stream to a JsonRpc endpoint: incoming requests go to an
 * EmpowerRpcService, and outgoing notifications come from StatusProvider events. RunAsync starts
 * listening, subscribes the handlers, waits for the connection to end, then unsubscribes and
 * disposes; Close ends that wait from outside. The StatusProvider is shared with the RPC service
 * and with every other connection. A per-connection Guid lets a targeted link reach only the UI
 * that asked for it.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

/// <summary>
/// One connected UI: serves <see cref="EmpowerRpcService"/> to it over JSON-RPC (Content-Length
/// framing, System.Text.Json) and hands the <see cref="StatusProvider"/> events on to it as
/// notifications: currentState, samlLink, webLink, remoteSession, toast, uiNavigation,
/// osNotification and storedSettings. A SAML link or remote session meant for another UI
/// instance is not sent.
/// </summary>
public sealed class EmpowerUiConnection
{
    private readonly StatusProvider _statusProvider;
    private readonly JsonRpc _rpc;
    /// <summary>
    /// Created once per connection and also given to EmpowerRpcService, so requests from this UI
    /// carry it; SendSamlLink and SendRemoteSession compare against it.
    /// </summary>
    private readonly Guid _liveAppInstance = Guid.NewGuid();

    public EmpowerUiConnection(Stream stream, StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb)
    {
        _statusProvider = statusProvider;
        // The same stream is both reader and writer; EmpowerJsonRpc stamps LastUiCall on each
        // request and maps refused calls to their own error codes.
        _rpc = new EmpowerJsonRpc(new HeaderDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()), statusProvider);
        // StreamJsonRpc accepts local targets only before StartListening, so this must stay in the
        // constructor, ahead of RunAsync.
        _rpc.AddLocalRpcTarget(new EmpowerRpcService(statusProvider, incomingContractLogic, isWeb, _liveAppInstance));
    }

    /// <summary>
    /// Serves the UI until it disconnects or <see cref="Close"/> is called.
    /// </summary>
    public async Task RunAsync()
    {
        _rpc.StartListening();
        // Handlers are attached only once the connection is listening, so no notification is
        // pushed to a UI before it is served.
        Subscribe(true);
        try
        {
            // Completion finishes when the stream closes or the JsonRpc is disposed (Close); if it
            // ends with an error, the exception is only logged at debug level.
            await _rpc.Completion.ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Debug($"UI connection ended: {e.Message}");
        }
        finally
        {
            // The StatusProvider outlives this connection, so the handlers must be removed or it
            // would keep calling into a disposed JsonRpc.
            Subscribe(false);
            _rpc.Dispose();
        }
    }

    /// <summary>
    /// Disposing completes _rpc.Completion, which lets RunAsync reach its finally block and
    /// unsubscribe.
    /// </summary>
    public void Close() => _rpc.Dispose();

    private void Subscribe(bool subscribe)
    {
        if (subscribe)
        {
            _statusProvider.OnSendCurrentState += SendCurrentState;
            _statusProvider.OnSendSamlLink += SendSamlLink;
            _statusProvider.OnSendWeblink += SendWeblink;
            _statusProvider.OnSendRemoteSession += SendRemoteSession;
            _statusProvider.OnSendToastNotification += SendToast;
            _statusProvider.OnSendUiNavigation += SendUiNavigation;
            _statusProvider.OnSendOsNotification += SendOsNotification;
            _statusProvider.OnSendStoredSettings += SendStoredSettings;
        }
        else
        {
            _statusProvider.OnSendCurrentState -= SendCurrentState;
            _statusProvider.OnSendSamlLink -= SendSamlLink;
            _statusProvider.OnSendWeblink -= SendWeblink;
            _statusProvider.OnSendRemoteSession -= SendRemoteSession;
            _statusProvider.OnSendToastNotification -= SendToast;
            _statusProvider.OnSendUiNavigation -= SendUiNavigation;
            _statusProvider.OnSendOsNotification -= SendOsNotification;
            _statusProvider.OnSendStoredSettings -= SendStoredSettings;
        }
    }

    private void SendCurrentState()
    {
        CurrentStateContract state;
        try
        {
            state = CurrentStateContract.FromStatusProvider(_statusProvider);
            // Reached only when the state was built; a failed build returns before the flag is
            // cleared.
            _statusProvider.ClearCollectiveFailoverJustCompleted();
        }
        catch (Exception e)
        {
            Log.Warn($"Cannot build the current state: {e.Message}");
            return;
        }

        Notify("currentState", state);
    }

    private void SendSamlLink(string url, Guid? instance)
    {
        // A null instance means every connected UI receives the link; otherwise only the
        // connection whose Guid matches sends it.
        if (instance == null || instance == _liveAppInstance)
        {
            Notify("samlLink", url);
        }
    }

    private void SendWeblink(string url) => Notify("webLink", url);

    private void SendRemoteSession(RemoteSessionLaunchInfo info, Guid? instance)
    {
        if (instance == null || instance == _liveAppInstance)
        {
            Notify("remoteSession", info);
        }
    }

    /// <summary>
    /// Enums go out as their names via ToString, not as numbers.
    /// </summary>
    private void SendToast(bool success, ToastNotificationType notificationType) => Notify("toast", success, notificationType.ToString());

    private void SendUiNavigation(UiNavigationType navigationType) => Notify("uiNavigation", navigationType.ToString());

    private void SendOsNotification(OsNotificationType notificationType) => Notify("osNotification", notificationType.ToString());

    private void SendStoredSettings(string secureStorageBlob) => Notify("storedSettings", secureStorageBlob);

    /// <summary>
    /// async void lets event handlers fire without waiting; every exception is caught inside,
    /// because one escaping an async void method cannot be observed by the caller.
    /// </summary>
    private async void Notify(string method, params object?[] arguments)
    {
        try
        {
            await _rpc.NotifyAsync(method, arguments).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // A failed send, such as on a connection already closing, is logged and dropped; the
            // notification is not retried.
            Log.Debug($"Notification '{method}' not sent: {e.Message}");
        }
    }

    /// <summary>
    /// A call refused with a <see cref="RemoteInvocationException"/> (see
    /// EmpowerRpcService.NotAllowedOnWeb) reaches the UI with that exception's code and message;
    /// StreamJsonRpc would report it as -32000.
    /// </summary>
    private sealed class EmpowerJsonRpc(IJsonRpcMessageHandler messageHandler, StatusProvider statusProvider) : JsonRpc(messageHandler)
    {
        protected override ValueTask<JsonRpcMessage> DispatchRequestAsync(JsonRpcRequest request, TargetMethod targetMethod, CancellationToken cancellationToken)
        {
            // Stamped before dispatch, so even a call that then fails counts as UI activity for
            // the inactivity timeout.
            statusProvider.AppSettings.LastUiCall = Shared.Base.Types.Time.GetTimeInSecondsSinceStart();
            return base.DispatchRequestAsync(request, targetMethod, cancellationToken);
        }

        /// <summary>
        /// Any other exception keeps StreamJsonRpc's default error details; the refused code is
        /// cast from int to JsonRpcErrorCode unchanged.
        /// </summary>
        protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception) =>
            exception is RemoteInvocationException refused
                ? new JsonRpcError.ErrorDetail { Code = (JsonRpcErrorCode)refused.ErrorCode, Message = refused.Message }
                : base.CreateErrorDetails(request, exception);
    }
}
