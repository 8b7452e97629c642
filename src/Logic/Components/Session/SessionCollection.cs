namespace Shared.Client.Logic.Components.Session;

using Shared.Client.Logic.Components.Profiles;

public class SessionCollection
{
    public event Action<ISessionLogic>? OnSessionChanging;

    public event Action? OnStartProfileSwitch;

    public ISessionLogic? CurrentSessionLogic { get; set; }

    public IEnumerable<Profile> Profiles { get; set; }

    public Profile? SelectedProfile { get; set; }
}
