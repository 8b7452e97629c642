namespace Shared.Debug;

/// <summary>
/// Raises an asynchronous event: each subscribed handler is awaited in turn. A missing event is a
/// no-op; with a bool result, the event is true when any handler returned true.
/// </summary>
public static class AsyncEvent
{
    public static async Task InvokeAsync(Func<Task>? asyncEvent)
    {
        if (asyncEvent == null)
        {
            return;
        }

        foreach (Func<Task> handler in asyncEvent.GetInvocationList())
        {
            await handler().ConfigureAwait(false);
        }
    }

    public static async Task<bool> InvokeAsync(Func<Task<bool>>? asyncEvent)
    {
        var result = false;
        if (asyncEvent == null)
        {
            return result;
        }

        foreach (Func<Task<bool>> handler in asyncEvent.GetInvocationList())
        {
            result |= await handler().ConfigureAwait(false);
        }

        return result;
    }

    public static async Task InvokeAsync<T>(Func<T, Task>? asyncEvent, T argument)
    {
        if (asyncEvent == null)
        {
            return;
        }

        foreach (Func<T, Task> handler in asyncEvent.GetInvocationList())
        {
            await handler(argument).ConfigureAwait(false);
        }
    }
}
