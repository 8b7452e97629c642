namespace Client.Tests.Support;

using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.App;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

/// <summary>
/// A JSON-RPC notification the service sent, with its positional arguments.
/// </summary>
public sealed record Notification(string Method, JsonElement[] Arguments)
{
    public JsonElement Argument => Arguments[0];
}

/// <summary>
/// Runs the client service in this process as <see cref="Program"/> joins it (its own temporary
/// data folder unless one is given, a free port on 127.0.0.1) and connects a StreamJsonRpc UI
/// client to it (Content-Length framing, System.Text.Json) that records every notification.
/// Disposing stops the service and deletes a data folder the host made.
/// </summary>
public sealed class ServiceHost : IAsyncDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly List<Notification> _notifications = new();
    private readonly string[] _arguments;
    private readonly bool _ownsDataFolder;
    private CancellationTokenSource _stop = new();
    private TaskCompletionSource _notified = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private ServiceHost(string dataFolder, bool ownsDataFolder, string[] arguments)
    {
        DataFolder = dataFolder;
        _ownsDataFolder = ownsDataFolder;
        _arguments = arguments;
    }

    public string DataFolder { get; }

    public int Port { get; private set; }

    /// <summary>
    /// <see cref="Program.RunAsync"/>: completes with the exit code when the service ends.
    /// </summary>
    public Task<int> Run { get; private set; }

    public JsonRpc Rpc { get; private set; }

    public IReadOnlyList<Notification> Notifications
    {
        get
        {
            lock (_notifications)
            {
                return _notifications.ToList();
            }
        }
    }

    /// <summary>
    /// Starts the service with <c>--data</c> and <c>--ui-port</c> plus <paramref name="arguments"/>
    /// (e.g. "--client-type", "web") and connects to it.
    /// </summary>
    public static async Task<ServiceHost> StartAsync(string? dataFolder = null, params string[] arguments)
    {
        var host = new ServiceHost(dataFolder ?? Path.Combine(Path.GetTempPath(), "client-tests-" + Guid.NewGuid().ToString("N")), dataFolder == null, arguments);
        await host.StartServiceAsync();
        return host;
    }

    public Task<T> InvokeAsync<T>(string method, params object?[] arguments) =>
        Rpc.InvokeWithCancellationAsync<T>(method, arguments, new CancellationTokenSource(Timeout).Token);

    public Task InvokeAsync(string method, params object?[] arguments) =>
        Rpc.InvokeWithCancellationAsync(method, arguments, new CancellationTokenSource(Timeout).Token);

    /// <summary>
    /// The first notification of <paramref name="method"/> (recorded already or still to come) that
    /// <paramref name="match"/> accepts, within <paramref name="seconds"/> (else <see cref="Timeout"/>).
    /// </summary>
    public async Task<Notification> WaitForNotificationAsync(string method, Func<Notification, bool>? match = null, int? seconds = null)
    {
        var deadline = DateTime.UtcNow + (seconds is { } limit ? TimeSpan.FromSeconds(limit) : Timeout);
        while (true)
        {
            Task notified;
            lock (_notifications)
            {
                var found = _notifications.FirstOrDefault(n => n.Method == method && (match == null || match(n)));
                if (found != null)
                {
                    return found;
                }

                notified = _notified.Task;
            }

            if (await Task.WhenAny(notified, Task.Delay(deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero)) != notified)
            {
                throw new TimeoutException($"No '{method}' notification matched; got: {string.Join(", ", Notifications.Select(n => n.Method))}");
            }
        }
    }

    /// <summary>
    /// The first current state of <paramref name="host"/> that <paramref name="match"/> accepts.
    /// </summary>
    public static async Task<JsonElement> WaitForStateAsync(ServiceHost host, Func<JsonElement, bool> match, int? seconds = null) =>
        (await host.WaitForNotificationAsync("currentState", n => match(n.Argument), seconds)).Argument;

    /// <summary>
    /// The connection status of a current state.
    /// </summary>
    public static string? Status(JsonElement state) => state.GetProperty("connectionStatus").GetString();

    /// <summary>
    /// The pending action of that type in a current state, if any.
    /// </summary>
    public static JsonElement? Action(JsonElement state, string type) =>
        state.GetProperty("pendingActions").EnumerateArray().Where(a => a.GetProperty("type").GetString() == type).Cast<JsonElement?>().FirstOrDefault();

    /// <summary>
    /// The claims of a JWT.
    /// </summary>
    public static JsonObject JwtPayload(JsonNode? jwt)
    {
        var part = jwt!.GetValue<string>().Split('.')[1].Replace('-', '+').Replace('_', '/');
        return JsonNode.Parse(Convert.FromBase64String(part.PadRight(part.Length + (4 - part.Length % 4) % 4, '=')))!.AsObject();
    }

    public void ClearNotifications()
    {
        lock (_notifications)
        {
            _notifications.Clear();
        }
    }

    /// <summary>
    /// Stops the service and starts it again on the same data folder (a new port and connection).
    /// </summary>
    public async Task RestartAsync()
    {
        await StopServiceAsync();
        ClearNotifications();
        _stop = new CancellationTokenSource();
        await StartServiceAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await StopServiceAsync();
        if (_ownsDataFolder && Directory.Exists(DataFolder))
        {
            Directory.Delete(DataFolder, true);
        }
    }

    private async Task StartServiceAsync()
    {
        Port = FreePort();
        Run = Task.Run(() => Program.RunAsync(["--data", DataFolder, "--ui-port", Port.ToString(), .. _arguments], _stop.Token));
        var deadline = DateTime.UtcNow + Timeout;
        while (true)
        {
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, Port);
                Rpc = new JsonRpc(new RecordingHandler(client.GetStream(), this));
                Rpc.StartListening();
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !Run.IsCompleted)
            {
                client.Dispose();
                await Task.Delay(50);
            }
        }
    }

    private async Task StopServiceAsync()
    {
        _stop.Cancel();
        Rpc?.Dispose();
        await Run.WaitAsync(Timeout);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private void Record(JsonRpcRequest request)
    {
        var arguments = new JsonElement[request.ArgumentCount];
        for (var i = 0; i < arguments.Length; i++)
        {
            request.TryGetArgumentByNameOrIndex(null, i, typeof(JsonElement), out var value);
            arguments[i] = value is JsonElement element ? element.Clone() : default;
        }

        lock (_notifications)
        {
            _notifications.Add(new Notification(request.Method!, arguments));
            _notified.TrySetResult();
            _notified = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    private sealed class RecordingHandler(Stream stream, ServiceHost host) : HeaderDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter())
    {
        protected override async ValueTask<JsonRpcMessage?> ReadCoreAsync(CancellationToken cancellationToken)
        {
            var message = await base.ReadCoreAsync(cancellationToken);
            if (message is JsonRpcRequest { IsNotification: true } request)
            {
                host.Record(request);
            }

            return message;
        }
    }
}
