namespace Shared.Client.Logic.Components.AutoUpdate;

using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

/// <summary>
/// Keeps the client update the controller announced. This build installs no update itself: a
/// pending update is reported to the UI, and starting it fails with a message the UI shows.
/// </summary>
public class VersionUpdateLogic : IVersionUpdateLogic
{
    private string? _clientUpdateUrl;

    public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

    public bool HasPendingVersionUpdate() => _clientUpdateUrl != null;

    public Task<(bool success, ErrorMessage error)> StartUpdatingAsync() =>
        Task.FromResult((false, new ErrorMessage(_clientUpdateUrl == null ? "No client update is available." : $"Please install the client update from {_clientUpdateUrl}.")));

    public Task<bool> TriggerVersionUpdateAsync(string clientUpdateUrl, bool forceClientUpdate)
    {
        Log.Info($"Client update available at '{clientUpdateUrl}' (forced: {forceClientUpdate}).");
        _clientUpdateUrl = clientUpdateUrl;
        return Task.FromResult(true);
    }
}
