/*
 * Exposes a running session to other components for reading: what it is connected to, its
 * UI-facing state and status, and an async request to log extra information that takes the system
 * temp directory.
 */
namespace Shared.Client.Logic.Components.Session;

using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

public interface ISessionLogic
{
    IActionCenter ActionCenter { get; }

    SessionDetailsHandler SessionDetailsHandler { get; }

    Profile Profile { get; }

    ControllerDefinedClientSettings ClientSettings { get; }

    string HelpUrl { get; }

    ConnectionStatus ConnectionStatus { get; }

    bool IsSuspended { get; }

    Task LogExtraInfoAsync(string systemTempDir);
}
