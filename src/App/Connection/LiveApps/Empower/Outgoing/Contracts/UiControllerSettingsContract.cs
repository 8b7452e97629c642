namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

using Shared.Client.Logic.Components.Controller.Contracts;

public class UiControllerSettingsContract
{
    public static UiControllerSettingsContract FromControllerSettings(ControllerDefinedClientSettings? clientSettings) => throw new NotImplementedException();
}
