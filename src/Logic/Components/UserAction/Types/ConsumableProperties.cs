namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// What a receiver of remedies tells about them; remedies of one receiver share it.
/// </summary>
public class ConsumableProperties
{
}
