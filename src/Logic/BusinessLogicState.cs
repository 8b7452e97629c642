/*
 * Base of the business loop's states, each bound to its BusinessLogic.
 */
namespace Shared.Client.Logic;

public abstract class BusinessLogicState : InternalState<BusinessLogic>
{
    public BusinessLogicState(BusinessLogic businessLogic) : base(businessLogic)
    {
    }
}
