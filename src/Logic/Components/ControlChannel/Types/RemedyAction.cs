namespace Shared.Client.Logic.Components.ControlChannel.Types;

public abstract class RemedyAction
{
}
