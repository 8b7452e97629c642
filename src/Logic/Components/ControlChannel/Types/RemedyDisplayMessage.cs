/*
 * A remedy that only shows a message; it carries no remedy properties.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyDisplayMessage : RemedyAction
{
    public RemedyDisplayMessage(string? message, string? actionIdentifier, string? groupId = null)
        : base(message, null, actionIdentifier, groupId)
    {
    }
}
