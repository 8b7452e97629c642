/*
 * Marker for items handed to ConsumeAsync; it declares no members.
 */
namespace Shared.Client.Logic.Components.UserAction.Interfaces;

public interface IConsumable
{
}
