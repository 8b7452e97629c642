namespace Shared.Client.Logic.Components.ControlChannel.Types;

using Shared.Client.Logic.Components.UserAction.Types;

public class RemedyReason : RemedyAction
{
    public RemedyReason(string? message, RemedyProperties remedyProperties, string? actionIdentifier, string? groupId = null)
    {
        Message = message;
        RemedyProperties = remedyProperties;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }

    public string? Message { get; }

    public RemedyProperties RemedyProperties { get; }

    public string? ActionIdentifier { get; }

    public string? GroupId { get; }
}
