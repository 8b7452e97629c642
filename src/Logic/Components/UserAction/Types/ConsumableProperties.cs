namespace Shared.Client.Logic.Components.UserAction.Types;

public class ConsumableProperties
{
}
