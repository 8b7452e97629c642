/*
 * Contract for the client update flow: an update is announced, checked as pending and then
 * started, and each state change is raised as an event.
 */
namespace Shared.Client.Logic.Components.AutoUpdate;

using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

public interface IVersionUpdateLogic
{
    event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

    bool HasPendingVersionUpdate();

    Task<(bool success, ErrorMessage error)> StartUpdatingAsync();

    Task<bool> TriggerVersionUpdateAsync(string clientUpdateUrl, bool forceClientUpdate);
}
