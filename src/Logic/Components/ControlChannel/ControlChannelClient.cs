/*
 * Each Begin call returns a request handler at once and runs the JSON-RPC invocation on the thread
 * pool, so callers poll the handler instead of awaiting it. Incoming text messages are queued in a
 * channel by the link's events and read by StreamJsonRpc one at a time; outgoing messages are
 * serialized to UTF-8 JSON and sent as text. The closed flag, the link's open state and the
 * disposal of the JSON-RPC object together decide the Connection value.
 */
namespace Shared.Client.Logic.Components.ControlChannel;

using System.Buffers;
using System.Text;
using System.Threading.Channels;
using Shared.Base.Exceptions;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Tokens;
using Shared.Debug;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

/// <summary>
/// JSON-RPC with a gateway over the text messages of its site's control channel: the client's
/// requests (login, token update, unreachable sites) go out, and the gateway's calls reach the
/// local target. A request's outcome is collected by its request handler; the gateway's error codes
/// become the exceptions the gateway logic reacts to.
/// </summary>
public sealed class ControlChannelClient : IControlChannelClient
{
    /// <summary>
    /// Error codes the gateway returns; ToResult maps each one, and any other code becomes an
    /// OperationFailedException.
    /// </summary>
    public const int ClaimsTokenInvalid = -32010;
    public const int NewClaimsTokenRequired = -32011;
    public const int NewEntitlementTokenRequired = -32012;
    public const int SessionNotFound = -32013;
    public const int InvalidDeviceClaims = -32014;
    public const int ApiVersionIncompatible = -32015;
    public const int Rejected = -32016;

    private readonly ITextMessageCommunication _communication;
    private readonly JsonRpc _jsonRpc;
    private readonly int? _apiVersion;
    private readonly string _debugName;
    /// <summary>
    /// Set from the link's close event, which may run on another thread, hence volatile. It is
    /// never cleared, so a closed client stays Disconnected.
    /// </summary>
    private volatile bool _closed;

    public ControlChannelClient(ITextMessageCommunication communication, object localTarget, int? apiVersion, string debugName)
    {
        _communication = communication;
        _apiVersion = apiVersion;
        _debugName = debugName;
        _communication.OnClosed += () => _closed = true;
        // The handler subscribes to the link's messages in its constructor, so messages that
        // arrive before StartListening wait in its channel.
        _jsonRpc = new JsonRpc(new TextMessageHandler(communication));
        // The gateway's calls are dispatched to the public methods of this target.
        _jsonRpc.AddLocalRpcTarget(localTarget);
        _jsonRpc.StartListening();
    }

    public Connection Connection => !_closed && _communication.IsOpen && !_jsonRpc.IsDisposed ? Connection.Connected : Connection.Disconnected;

    /// <summary>
    /// The login sends the API version, which may be null, and the device claims as rebuilt by
    /// TokenParser rather than the token object itself.
    /// </summary>
    public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken) =>
        Begin("login", new { apiVersion = _apiVersion, claimsToken = claimsToken.Token, deviceClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken), entitlementToken = entitlementToken.Token });

    /// <summary>
    /// Any token may be null and is then sent as a null member.
    /// </summary>
    public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken, EntitlementToken? entitlementToken) =>
        Begin("update-tokens", new { claimsToken = claimsToken?.Token, deviceClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken), entitlementToken = entitlementToken?.Token });

    /// <summary>
    /// The handler that Begin returns is dropped here, so the outcome is collected but never read.
    /// </summary>
    public void BeginSendUnreachableSites(List<SiteIdentifier> unreachableSites) =>
        Begin("unreachable-sites", new { sites = unreachableSites.Select(site => new { id = site.Id, name = site.Name }).ToList() });

    public void Dispose()
    {
        // After disposal the JSON-RPC object reports disposed, so Connection turns Disconnected
        // even if the link had not closed yet.
        _jsonRpc.Dispose();
        _communication.Dispose();
    }

    private ControlChannelRequestHandler Begin(string method, object parameters)
    {
        // A new handler for each request; CreateRequest returns the callback that hands it the
        // outcome.
        var handler = new ControlChannelRequestHandler(_debugName);
        var collect = handler.CreateRequest();
        // Runs detached so Begin returns at once; because the task is discarded, every failure
        // must be caught inside it.
        _ = Task.Run(async () =>
        {
            AsyncRequestResult<bool> result;
            try
            {
                // Only completion matters: the return value is not read, and finishing without an
                // exception counts as success.
                await _jsonRpc.InvokeWithParameterObjectAsync(method, parameters).ConfigureAwait(false);
                result = new(true, null);
            }
            catch (RemoteInvocationException e)
            {
                // Errors the gateway sent back are mapped by their code.
                result = ToResult(e);
            }
            catch (Exception e)
            {
                // Any other failure becomes an IOException that wraps the original exception.
                result = new(false, new IOException(e.Message, e));
            }

            // Called once per request, whether it succeeded or failed.
            collect(result, method);
        });
        return handler;
    }

    /// <summary>
    /// A rejection is a plain false; the other codes carry the token id in the error data.
    /// </summary>
    private static AsyncRequestResult<bool> ToResult(RemoteInvocationException e)
    {
        // The token id comes from the error data, the deserialized form if there is one, else the
        // raw form; with no data it is null.
        var tokenId = (e.DeserializedErrorData ?? e.ErrorData)?.ToString();
        // Example: code -32011 with data "abc" gives a NewClaimsTokenRequiredException carrying
        // token id abc, -32016 gives no exception at all, and an unknown code gives an
        // OperationFailedException.
        Exception? exception = e.ErrorCode switch
        {
            ClaimsTokenInvalid => new ClaimsTokenInvalidException(e.Message, tokenId),
            NewClaimsTokenRequired => new NewClaimsTokenRequiredException(e.Message, tokenId),
            NewEntitlementTokenRequired => new NewEntitlementTokenRequiredException(e.Message, tokenId),
            SessionNotFound => new SessionNotFoundException(),
            InvalidDeviceClaims => new InvalidDeviceClaimsException(),
            ApiVersionIncompatible => new ApiVersionIncompatibleException(e.Message, e),
            Rejected => null,
            _ => new OperationFailedException(),
        };
        // Every gateway error yields false, so callers tell a rejection from a failure only by
        // whether an exception is present.
        return new(false, exception);
    }

    /// <summary>
    /// One JSON-RPC message per text message; reading ends when the link closes.
    /// </summary>
    private sealed class TextMessageHandler : IJsonRpcMessageHandler
    {
        private readonly ITextMessageCommunication _communication;
        /// <summary>
        /// Unbounded, so the link's message event never waits on a slow reader; after the channel
        /// is completed, TryWrite returns false and later messages are discarded.
        /// </summary>
        private readonly Channel<string> _received = Channel.CreateUnbounded<string>();
        private readonly SystemTextJsonFormatter _formatter = new();

        public TextMessageHandler(ITextMessageCommunication communication)
        {
            _communication = communication;
            communication.OnMessage += message => _received.Writer.TryWrite(message);
            communication.OnClosed += () => _received.Writer.TryComplete();
        }

        public bool CanRead => true;

        public bool CanWrite => true;

        public IJsonRpcMessageFormatter Formatter => _formatter;

        public async ValueTask<JsonRpcMessage?> ReadAsync(CancellationToken cancellationToken)
        {
            // WaitToReadAsync returns false only once the channel is completed and empty, so
            // messages queued before the close are still read before the loop ends.
            while (await _received.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                if (_received.Reader.TryRead(out var text))
                {
                    try
                    {
                        // Each text message must hold exactly one JSON-RPC message; the text is
                        // encoded to UTF-8 bytes for the formatter.
                        return _formatter.Deserialize(new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(text)));
                    }
                    catch (Exception e)
                    {
                        // A message that cannot be parsed is logged and skipped, and the loop
                        // waits for the next one instead of ending the connection.
                        Log.Warn($"Dropped a control channel message that is not JSON-RPC: {e.Message}");
                    }
                }
            }

            // Returning null tells StreamJsonRpc the stream has ended, which stops listening.
            return null;
        }

        public async ValueTask WriteAsync(JsonRpcMessage jsonRpcMessage, CancellationToken cancellationToken)
        {
            // Serialized into a new buffer and decoded back to a string, because the link carries
            // text messages.
            var buffer = new ArrayBufferWriter<byte>();
            _formatter.Serialize(buffer, jsonRpcMessage);
            await _communication.SendAsync(Encoding.UTF8.GetString(buffer.WrittenSpan)).ConfigureAwait(false);
        }
    }
}
