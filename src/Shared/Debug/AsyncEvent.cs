namespace Shared.Debug;

public static class AsyncEvent
{
    public static Task InvokeAsync(Func<Task>? asyncEvent) => throw new NotImplementedException();

    public static Task<bool> InvokeAsync(Func<Task<bool>>? asyncEvent) => throw new NotImplementedException();

    public static Task InvokeAsync<T>(Func<T, Task>? asyncEvent, T argument) => throw new NotImplementedException();
}
