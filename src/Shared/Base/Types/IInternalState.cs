/*
 * A marker interface with no members, passed to IStateLogic's methods.
 */
namespace Shared.Base.Types;

public interface IInternalState
{
}
