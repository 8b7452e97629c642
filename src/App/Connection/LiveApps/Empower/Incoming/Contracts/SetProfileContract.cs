/*
 * Carries the nullable id of the profile to switch to.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

using Shared.Client.Logic.Components.Profiles;

public class SetProfileContract
{
    public string? Profile { get; set; }
}
