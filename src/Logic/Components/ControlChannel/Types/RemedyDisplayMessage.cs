namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyDisplayMessage : RemedyAction
{
    public RemedyDisplayMessage(string? message, string? actionIdentifier, string? groupId = null)
    {
        Message = message;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }

    public string? Message { get; }

    public string? ActionIdentifier { get; }

    public string? GroupId { get; }
}
