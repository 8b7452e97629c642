namespace Shared.Client.Logic.Components.Session;

using Shared.Client.Logic.Components.Profiles;

public class SessionCollection
{
    private readonly Setup.Setup _setup;

    public SessionCollection(Setup.Setup setup)
    {
        _setup = setup;
        _setup.SessionCollection = this;
    }

    /// <summary>
    /// Raised with the incoming session (null when none) while the old one is still current.
    /// </summary>
    public event Action<ISessionLogic>? OnSessionChanging;

    public event Action? OnStartProfileSwitch;

    public ISessionLogic? CurrentSessionLogic => CurrentSession;

    /// <summary>
    /// The session of the selected profile; <see cref="SessionCollectionLogic"/> creates and
    /// replaces it.
    /// </summary>
    public SessionLogic? CurrentSession { get; private set; }

    public void SetCurrentSession(SessionLogic? sessionLogic)
    {
        OnSessionChanging?.Invoke(sessionLogic!);
        CurrentSession = sessionLogic;
    }

    public void StartProfileSwitch() => OnStartProfileSwitch?.Invoke();

    public IEnumerable<Profile> Profiles => _setup.Profiles;

    public Profile? SelectedProfile => _setup.SelectedProfile;
}
