/*
 * Carries a SwitchUser flag and the Guid of a live app instance.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginSamlContract
{
    public bool SwitchUser { get; set; }

    public Guid LiveAppInstance { get; set; }
}
