namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class AsyncRequestResult<T>
{
    public AsyncRequestResult(T result, Exception? exception)
    {
    }

    public T Result { get; set; }

    public Exception? Exception { get; set; }
}
