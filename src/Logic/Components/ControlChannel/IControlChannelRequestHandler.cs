/*
 * Polled view of one request: whether its outcome has arrived, then its result.
 */
namespace Shared.Client.Logic.Components.ControlChannel;

public interface IControlChannelRequestHandler
{
    bool ResultCollected();

    bool GetResult();
}
