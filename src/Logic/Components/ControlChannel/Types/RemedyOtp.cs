/*
 * A remedy asking for a one-time password; remedy properties are required, the group id optional.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

using Shared.Client.Logic.Components.UserAction.Types;

public class RemedyOtp : RemedyAction
{
    public RemedyOtp(string? message, RemedyProperties remedyProperties, string? actionIdentifier, string? groupId = null)
        : base(message, remedyProperties, actionIdentifier, groupId)
    {
    }
}
