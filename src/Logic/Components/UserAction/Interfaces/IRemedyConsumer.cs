/*
 * Takes a remedy a gateway asks for, together with the properties shared by that receiver's
 * remedies.
 */
namespace Shared.Client.Logic.Components.UserAction.Interfaces;

using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;

public interface IRemedyConsumer
{
    Task ConsumeAsync(RemedyAction remedyAction, ConsumableProperties consumableProperties);
}
