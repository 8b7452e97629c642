/*
 * A remedy asking the user for a password; unlike a displayed message, its remedy properties are
 * required.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

using Shared.Client.Logic.Components.UserAction.Types;

public class RemedyEnterPassword : RemedyAction
{
    public RemedyEnterPassword(string? message, RemedyProperties remedyProperties, string? actionIdentifier, string? groupId = null)
        : base(message, remedyProperties, actionIdentifier, groupId)
    {
    }
}
