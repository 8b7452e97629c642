using Shared.Debug;
using Shared.Extensions;

namespace Client.Tests.Foundation;

public class ExtensionsTests
{
    /// <summary>
    /// SetupLogic writes the admin-collective list back as `RemoveIfPresent(...) as List&lt;string&gt;`.
    /// </summary>
    [Fact]
    public void RemoveIfPresentGivesAListWithoutTheItem()
    {
        IReadOnlyList<string> controlled = new List<string> { "a", "b" }.AddIfNotPresent("b").AddIfNotPresent("c");
        Assert.Equal(["a", "b", "c"], controlled);
        Assert.Equal(["a", "c"], controlled.RemoveIfPresent("b") as List<string>);
    }

    /// <summary>
    /// ControllerLoginApi offers failover when any handler of the event says so.
    /// </summary>
    [Fact]
    public async Task BoolAsyncEventIsTrueWhenAnyHandlerIs()
    {
        Func<Task<bool>>? handlers = () => Task.FromResult(false);
        Assert.False(await AsyncEvent.InvokeAsync(handlers));
        handlers += () => Task.FromResult(true);
        Assert.True(await AsyncEvent.InvokeAsync(handlers));
        Assert.False(await AsyncEvent.InvokeAsync((Func<Task<bool>>?)null));
    }
}
