namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using StreamJsonRpc;

/// <summary>
/// Runs the contract logic of each incoming UI call against the client's services.
/// </summary>
public class EmpowerIncomingContractLogic
{
    /// <summary>
    /// The JSON-RPC error code of a call that failed with a message for the user.
    /// </summary>
    public const int ErrorMessageCode = -1;

    public EmpowerIncomingContractLogic(StatusProvider statusProvider)
    {
        StatusProvider = statusProvider;
    }

    public StatusProvider StatusProvider { get; }

    /// <summary>
    /// Returns what the contract logic computes; the UI receives it as the call's result. A call
    /// that fails with an <see cref="ErrorMessageException"/> reaches the UI as a JSON-RPC error
    /// with code <see cref="ErrorMessageCode"/> whose message is the user-friendly text. Any other
    /// exception reaches it as StreamJsonRpc reports it (code -32000 and the exception's message).
    /// </summary>
    public async Task<object?> ContractResponseAsync<TContract>(IncomingContractLogic<TContract> contractLogic)
    {
        try
        {
            return await contractLogic.ExecuteAsync(this).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            var message = e.ErrorMessage?.Message ?? e.Message;
            Log.Info($"{contractLogic.GetType().Name} failed: {message}");
            throw new LocalRpcException(message) { ErrorCode = ErrorMessageCode };
        }
    }

    /// <summary>
    /// A sign-out the user asked for also forgets the stored credentials.
    /// </summary>
    public void Logout() => StatusProvider.Logout(true);

    public Task SuspendAsync() => StatusProvider.SuspendAsync();

    public void Resume() => StatusProvider.Resume();

    public void Shutdown() => StatusProvider.Shutdown();
}
