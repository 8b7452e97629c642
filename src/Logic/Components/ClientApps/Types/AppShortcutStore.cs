namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The apps of a signed-in session and the launches the UI asked for that have not run yet. UI
/// calls and the business loop use it from different threads, so it is guarded by a lock.
/// </summary>
public class AppShortcutStore
{
    private readonly object _lock = new();
    private readonly Dictionary<string, Guid?> _launches = new();
    private List<ClientApp> _apps = new();

    public List<ClientApp> Apps
    {
        get
        {
            lock (_lock)
            {
                return _apps.ToList();
            }
        }
        set
        {
            lock (_lock)
            {
                _apps = value;
            }
        }
    }

    /// <summary>
    /// Asks for the app to be launched for the UI instance; false when the session has no such app.
    /// </summary>
    public bool Trigger(string id, Guid? instance)
    {
        lock (_lock)
        {
            if (_apps.All(app => app.Id != id))
            {
                return false;
            }

            _launches[id] = instance;
            return true;
        }
    }

    /// <summary>
    /// Withdraws the launch of the app, or every launch for a null id; false when none was waiting.
    /// </summary>
    public bool Cancel(string? id)
    {
        lock (_lock)
        {
            if (id != null)
            {
                return _launches.Remove(id);
            }

            var any = _launches.Count > 0;
            _launches.Clear();
            return any;
        }
    }

    /// <summary>
    /// Takes the launches whose app is ready, and those whose app is gone (null app).
    /// </summary>
    public List<(string Id, ClientApp? App, Guid? Instance)> TakeLaunches(Func<ClientApp, bool> isReady)
    {
        lock (_lock)
        {
            var taken = _launches.Select(launch => (launch.Key, App: _apps.Find(app => app.Id == launch.Key), launch.Value))
                .Where(launch => launch.App == null || isReady(launch.App)).ToList();
            taken.ForEach(launch => _launches.Remove(launch.Key));
            return taken;
        }
    }
}
