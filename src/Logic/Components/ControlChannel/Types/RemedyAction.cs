namespace Shared.Client.Logic.Components.ControlChannel.Types;

using Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// A remedy a gateway asks the user for; an action identifier ties the answer to it and a group id
/// ties remedies that are alternatives of one another.
/// </summary>
public abstract class RemedyAction
{
    protected RemedyAction(string? message, RemedyProperties? remedyProperties, string? actionIdentifier, string? groupId)
    {
        Message = message;
        RemedyProperties = remedyProperties;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }

    public string? Message { get; }

    public RemedyProperties? RemedyProperties { get; }

    public string? ActionIdentifier { get; }

    public string? GroupId { get; }
}
