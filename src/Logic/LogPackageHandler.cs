namespace Shared.Client.Logic;

using Shared.Client.Logic.Components.ClientApps.Types;

public class LogPackageHandler
{
    public event Func<string, Task<AppShortcutStore>>? OnSaveLogsAsync;

    public Task<string> SaveLogsAsync() => throw new NotImplementedException();
}
