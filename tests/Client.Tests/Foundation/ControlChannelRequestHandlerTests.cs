/*
 * Checks that the callback returned by ControlChannelRequestHandler.CreateRequest stores one
 * result, which a single GetResult call then reads and clears.
 */
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Client.Tests.Foundation;

public class ControlChannelRequestHandlerTests
{
    [Fact]
    public void ResultIsCollectedAndReadOnce()
    {
        var handler = new ControlChannelRequestHandler("test");
        Assert.False(handler.ResultCollected());

        // The first GetResult returns the stored true and clears it, so ResultCollected turns
        // false and a second read returns false.
        handler.CreateRequest()(new AsyncRequestResult<bool>(true, null), "login");
        Assert.True(handler.ResultCollected());
        Assert.True(handler.GetResult());
        Assert.False(handler.ResultCollected());
        Assert.False(handler.GetResult());
    }

    [Fact]
    public void StoredExceptionIsRethrown()
    {
        var handler = new ControlChannelRequestHandler("test");
        // A result carrying an exception makes GetResult rethrow that exception.
        handler.CreateRequest()(new AsyncRequestResult<bool>(false, new TimeoutException("late")), "login");
        Assert.Equal("late", Assert.Throws<TimeoutException>(() => handler.GetResult()).Message);
    }
}
