// Stand-in for the collective (controller and gateways) of the VPN client: not the real product.
// One client tunnel at a gateway: control packets [0xfa, subtype, length (2 bytes, big-endian),
// payload]; JSON-RPC text in JSONRPC packets ([compression, text], zlib above 100 bytes) and, when
// longer than a packet holds, in FRAGMENT packets ([subtype, compression, bytes still to follow
// (4 bytes), data]).
namespace Collective.Gateway;

using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Security;
using System.Text;
using System.Text.Json.Nodes;

internal sealed class GatewayConnection(SslStream stream, SiteEntry site, string clientSubject, GatewayServer gateways) : IDisposable
{
    private const byte Control = 0xfa;
    private const byte Ready = 0x00;
    private const byte Ping = 0x02;
    private const byte Pong = 0x03;
    private const byte JsonRpc = 0x07;
    private const byte Fragment = 0x08;
    private const byte Zlib = 0x02;
    private const int MaxFragmentData = 65529;

    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _calls = new();
    private readonly MemoryStream _fragments = new();
    private int _nextId;

    public SiteEntry Site { get; } = site;

    /// <summary>Subject of the client certificate (the user's distinguished name).</summary>
    public string ClientSubject { get; } = clientSubject;

    /// <summary>The claims token id of the logged-in client; null before login.</summary>
    public string? Session { get; set; }

    public async Task RunAsync()
    {
        Write([Control, Ready, 0, 0]);
        var header = new byte[4];
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var payload = new byte[header[2] * 256 + header[3]];
            await stream.ReadExactlyAsync(payload);
            switch (header[1])
            {
                case Ping:
                    Write([Control, Pong, header[2], header[3], .. payload]);
                    break;
                case JsonRpc when payload.Length > 1:
                    Receive(payload[0], payload[1..]);
                    break;
                case Fragment when payload.Length > 6 && payload[0] == JsonRpc:
                    _fragments.Write(payload, 6, payload.Length - 6);
                    if ((payload[2] | payload[3] | payload[4] | payload[5]) == 0)
                    {
                        Receive(payload[1], _fragments.ToArray());
                        _fragments.SetLength(0);
                    }

                    break;
            }
        }
    }

    /// <summary>Calls a method of the client; its JSON-RPC response (an error one after 10 s).</summary>
    public async Task<JsonObject> CallAsync(string method, JsonNode? parameters)
    {
        var id = Interlocked.Increment(ref _nextId);
        var response = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        _calls[id] = response;
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters });
        try
        {
            return await response.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (TimeoutException)
        {
            return new JsonObject { ["id"] = id, ["error"] = new JsonObject { ["code"] = -32000, ["message"] = "No response." } };
        }
        finally
        {
            _calls.TryRemove(id, out _);
        }
    }

    public void Dispose() => stream.Dispose();

    private void Receive(byte compression, byte[] data)
    {
        if (compression == Zlib)
        {
            using var unpacked = new MemoryStream();
            new ZLibStream(new MemoryStream(data), CompressionMode.Decompress).CopyTo(unpacked);
            data = unpacked.ToArray();
        }

        if (JsonNode.Parse(data) is not JsonObject message)
        {
            return;
        }

        if (message["method"]?.GetValue<string>() is { } method)
        {
            var answer = gateways.Handle(this, method, message["params"] as JsonObject ?? new JsonObject());
            if (message["id"] is { } id)
            {
                answer["jsonrpc"] = "2.0";
                answer["id"] = id.DeepClone();
                Send(answer);
            }
        }
        else if (message["id"]?.GetValue<int>() is { } id && _calls.TryGetValue(id, out var call))
        {
            call.TrySetResult(message);
        }
    }

    private void Send(JsonObject message)
    {
        var data = Encoding.UTF8.GetBytes(message.ToJsonString());
        var compression = (byte)0;
        if (data.Length > 100)
        {
            using var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
            {
                zlib.Write(data);
            }

            (data, compression) = (packed.ToArray(), Zlib);
        }

        if (data.Length + 1 <= ushort.MaxValue)
        {
            Write([Control, JsonRpc, (byte)((data.Length + 1) >> 8), (byte)(data.Length + 1), compression, .. data]);
            return;
        }

        for (var position = 0; position < data.Length; position += MaxFragmentData)
        {
            var length = Math.Min(MaxFragmentData, data.Length - position);
            var left = data.Length - position - length;
            Write([Control, Fragment, (byte)((length + 6) >> 8), (byte)(length + 6), JsonRpc, compression,
                (byte)(left >> 24), (byte)(left >> 16), (byte)(left >> 8), (byte)left, .. data.AsSpan(position, length)]);
        }
    }

    private void Write(byte[] packet)
    {
        lock (_calls)
        {
            stream.Write(packet);
            stream.Flush();
        }
    }
}
