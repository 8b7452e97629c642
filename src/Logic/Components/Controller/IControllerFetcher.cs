/*
 * Declares no members of its own; all it promises is disposal.
 */
namespace Shared.Client.Logic.Components.Controller;

public interface IControllerFetcher : IDisposable
{
}
