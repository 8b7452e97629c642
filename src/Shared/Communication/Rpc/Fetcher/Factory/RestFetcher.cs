/*
 * Every request goes through one HttpClient. Its handler opens its own sockets, optionally bound
 * to a source address, and checks the server certificate with Validate. FetchAsync and UploadAsync
 * both go through SendAsync, which adds headers, applies the timeout plus any extra seconds, and
 * maps failures. ConnectAsync does the same socket and certificate work without HTTP. When
 * Validate rejects a certificate only over its dates, it records that in _certificateExpired, and
 * MapTransportException reads the flag when it builds CertificateInvalidException. ResetConnection
 * swaps in a fresh client, so later requests use new connections.
 */
namespace Shared.Communication.Rpc.Fetcher.Factory;

using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

/// <summary>
/// REST over HTTPS to one server. With a CA certificate, only a server certificate whose chain
/// leads to exactly that CA is accepted; without one (used only to fetch the CA, whose fingerprint
/// the caller checks) any certificate is. Locations are "METHOD:path" relative to the base URL.
/// Error statuses become the Http*Exception types, TLS rejections CertificateInvalidException,
/// connection failures and timeouts IOException.
/// </summary>
public sealed class RestFetcher : IRestFetcher
{
    /// <summary>
    /// The web defaults give camelCase names and case-insensitive reading. Enums are written and
    /// read as strings.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    private readonly Uri _baseUrl;
    private readonly X509Certificate2? _caCertificate;
    private readonly TimeSpan _timeout;
    private readonly int _apiVersion;
    private readonly Func<string?> _sourceAddress;
    private HttpClient _client;
    /// <summary>
    /// Validate writes this flag on each check made with a CA, and MapTransportException reads it.
    /// All connections of this instance share it.
    /// </summary>
    private bool _certificateExpired;

    public RestFetcher(Uri baseUrl, string? caCertificate, int timeoutSeconds, int apiVersion, Func<string?> sourceAddress)
    {
        _baseUrl = baseUrl;
        // Null or empty text means no CA. Validate then accepts any certificate.
        _caCertificate = string.IsNullOrEmpty(caCertificate) ? null : X509Certificate2.CreateFromPem(caCertificate);
        // Zero or negative seconds fall back to 30. For example, 0 gives a 30-second timeout.
        _timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 30);
        _apiVersion = apiVersion;
        _sourceAddress = sourceAddress;
        _client = CreateClient();
    }

    /// <summary>
    /// Opens one TLS connection to check that the server answers with an accepted certificate.
    /// </summary>
    public async Task ConnectAsync()
    {
        // One timeout covers both the TCP connect and the TLS handshake.
        using var cancellation = new CancellationTokenSource(_timeout);
        try
        {
            await using var stream = await OpenAsync(new DnsEndPoint(_baseUrl.Host, _baseUrl.Port), cancellation.Token).ConfigureAwait(false);
            await using var ssl = new SslStream(stream);
            // The handshake runs Validate, so a rejected certificate shows up here as an
            // AuthenticationException and is mapped below.
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = _baseUrl.Host, RemoteCertificateValidationCallback = Validate }, cancellation.Token).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            throw MapTransportException(e);
        }
    }

    public void ResetConnection()
    {
        var old = _client;
        // The new client is in place before the old one is disposed, so _client never refers to a
        // disposed client.
        _client = CreateClient();
        old.Dispose();
    }

    public async Task<TOut> FetchAsync<TOut, TIn>(string location, TIn data, AuthorizationHeader? header, int extraTimeout) where TOut : new()
    {
        // Splits the location at its first colon, so it must contain one. For example, "GET:api/x"
        // gives the method GET and the path api/x.
        var separator = location.IndexOf(':');
        using var request = new HttpRequestMessage(new HttpMethod(location[..separator]), Resolve(location[(separator + 1)..]));
        // A null body sends no content. The runtime type is serialized, so properties of a derived
        // type are included.
        if (data != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(data, data.GetType(), _json), Encoding.UTF8, "application/json");
        }

        var body = await SendAsync(request, header, extraTimeout).ConfigureAwait(false);
        try
        {
            // An empty or whitespace body returns default(TOut), which is null for a reference
            // type, not a new instance.
            return string.IsNullOrWhiteSpace(body) ? default! : JsonSerializer.Deserialize<TOut>(body, _json)!;
        }
        catch (JsonException e)
        {
            // Thrown outside SendAsync, so this FormatException is not remapped to IOException.
            throw new FormatException($"The answer to {location} is not valid JSON: {e.Message}", e);
        }
    }

    public async Task UploadAsync(string location, string filePath, AuthorizationHeader header)
    {
        await using var file = File.OpenRead(filePath);
        using var request = new HttpRequestMessage(HttpMethod.Post, Resolve(location)) { Content = new StreamContent(file) };
        // Sent with a zip content type, whatever the file contains.
        request.Content.Headers.ContentType = new("application/zip");
        // An upload gets only the base timeout, with no extra seconds.
        await SendAsync(request, header, 0).ConfigureAwait(false);
    }

    public void Dispose() => _client.Dispose();

    /// <summary>
    /// Drops the base URL's query and fragment and joins with exactly one slash. For example, base
    /// path api/ and path /v1/x give api/v1/x.
    /// </summary>
    private Uri Resolve(string path) => new($"{_baseUrl.GetLeftPart(UriPartial.Path).TrimEnd('/')}/{path.TrimStart('/')}");

    private async Task<string> SendAsync(HttpRequestMessage request, AuthorizationHeader? header, int extraTimeout)
    {
        if (header != null)
        {
            // Added without validation, so the value is sent as given.
            request.Headers.TryAddWithoutValidation("Authorization", header.Authorization);
        }

        if (_apiVersion > 0)
        {
            request.Headers.Add("Api-Version", _apiVersion.ToString());
        }

        // Covers both sending and reading the body. For example, a 30-second base timeout with
        // extraTimeout 15 allows 45 seconds. This is the only limit, because the client's own
        // Timeout is infinite.
        using var cancellation = new CancellationTokenSource(_timeout + TimeSpan.FromSeconds(extraTimeout));
        try
        {
            using var response = await _client.SendAsync(request, cancellation.Token).ConfigureAwait(false);
            // The body is read on errors too. It supplies the exception message and is kept on the
            // exception.
            var body = await response.Content.ReadAsStringAsync(cancellation.Token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return body;
            }

            var status = (int)response.StatusCode;
            Log.Debug($"{request.Method} {request.RequestUri?.AbsolutePath} answered {status}.");
            // Uses the server's JSON message when there is one. Otherwise it uses the status and
            // reason phrase, for example "HTTP 404 Not Found".
            throw ToHttpException(status, body, $"{request.Method} {request.RequestUri?.AbsolutePath}: {ReadMessage(body) ?? $"HTTP {status} {response.ReasonPhrase}"}");
        }
        catch (Exception e) when (e is not HttpException)
        {
            // HttpExceptions pass through unchanged. Everything else, including cancellation by
            // the timeout, is mapped.
            throw MapTransportException(e);
        }
    }

    /// <summary>
    /// Each listed status has its own type. Any other status of 500 or above becomes the
    /// internal-server type, and the rest get the base type. Redirects are not followed, so a 3xx
    /// status other than 303 also gets the base type.
    /// </summary>
    private static HttpException ToHttpException(int status, string body, string message) => status switch
    {
        303 => new HttpSeeOtherException(message, status, body),
        401 => new HttpUnauthorizedException(message, status, body),
        402 => new HttpLicenseException(message, status, body),
        404 => new HttpNotFoundException(message, status, body),
        405 => new HttpNotAllowedException(message, status, body),
        406 => new HttpNotAcceptableException(message, status, body),
        412 => new HttpPreconditionFailedException(message, status, body),
        >= 500 => new HttpInternalServerException(message, status, body),
        _ => new HttpException(message, status, body),
    };

    private static string? ReadMessage(string body)
    {
        try
        {
            // Null when the body, including an empty one, is not valid JSON or has no string
            // "message" property.
            return JsonDocument.Parse(body).RootElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String ? message.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The order matters. Exceptions already mapped pass first. A rejected handshake can arrive
    /// directly or as the inner exception of an HTTP failure, so that check comes before the
    /// IOException case. A timeout shows up as an OperationCanceledException.
    /// </summary>
    private Exception MapTransportException(Exception e) => e switch
    {
        CertificateInvalidException => e,
        _ when e is AuthenticationException || e.InnerException is AuthenticationException => new CertificateInvalidException(_certificateExpired),
        IOException => e,
        OperationCanceledException => new IOException($"The controller {_baseUrl.Host} did not answer in time.", e),
        _ => new IOException($"Could not connect to the controller {_baseUrl.Host}: {e.Message}", e),
    };

    /// <summary>
    /// Every connection is opened by OpenAsync and checked by Validate. Turning off redirects lets
    /// a 303 reach ToHttpException.
    /// </summary>
    private HttpClient CreateClient() => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        SslOptions = { RemoteCertificateValidationCallback = Validate },
        ConnectCallback = (context, token) => OpenAsync(context.DnsEndPoint, token),
    })
    {
        // Infinite, because each request carries its own cancellation timeout.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>
    /// A TCP connection from the overriding source address when one is set.
    /// </summary>
    private async ValueTask<Stream> OpenAsync(DnsEndPoint endPoint, CancellationToken token)
    {
        // The delegate is asked on every new connection, so a changed source address applies from
        // the next one. Text that is not an IP address means the socket is not bound.
        var source = IPAddress.TryParse(_sourceAddress(), out var address) ? address : null;
        // A bound socket takes the source's address family so that Bind matches. An unbound one
        // uses the default dual-mode socket where the system supports it.
        var socket = source == null ? new Socket(SocketType.Stream, ProtocolType.Tcp) : new Socket(source.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            socket.NoDelay = true;
            if (source != null)
            {
                // Port 0 lets the operating system pick the local port.
                socket.Bind(new IPEndPoint(source, 0));
            }

            await socket.ConnectAsync(endPoint, token).ConfigureAwait(false);
            // The stream owns the socket and closes it when disposed.
            return new NetworkStream(socket, true);
        }
        catch
        {
            // On failure no stream owns the socket yet, so it is disposed here.
            socket.Dispose();
            throw;
        }
    }

    private bool Validate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (_caCertificate == null)
        {
            // With no CA, any certificate is accepted, even a missing one.
            return true;
        }

        // Cleared on each check, so the flag only describes the latest certificate.
        _certificateExpired = false;
        // A name mismatch or a missing certificate is rejected at once. The platform's chain
        // errors are ignored, because the chain is rebuilt below against the CA alone.
        if (certificate == null || errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) || errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
        {
            return false;
        }

        using var leaf = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        using var ownChain = new X509Chain();
        // Custom root trust makes the given CA the only trusted root and ignores the system store.
        // Revocation is not checked.
        ownChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        ownChain.ChainPolicy.CustomTrustStore.Add(_caCertificate);
        ownChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Certificates the server sent are offered as extra intermediates. A null chain adds none.
        foreach (var element in chain?.ChainElements.Select(element => element.Certificate) ?? [])
        {
            ownChain.ChainPolicy.ExtraStore.Add(element);
        }

        var built = ownChain.Build(leaf);
        // The chain must end at the exact bytes of the CA, not merely at a certificate with the
        // same subject.
        var leadsToCa = ownChain.ChainElements.Count > 0 && ownChain.ChainElements[^1].Certificate.RawData.AsSpan().SequenceEqual(_caCertificate.RawData);
        // Set only when the chain reaches the CA and every failure is NotTimeValid. For example,
        // an expired leaf under the right CA sets it, but a foreign CA does not.
        _certificateExpired = !built && leadsToCa && ownChain.ChainStatus.All(status => status.Status == X509ChainStatusFlags.NotTimeValid);
        if (!(built && leadsToCa))
        {
            Log.Warn($"The certificate of {_baseUrl.Host} is not accepted: {string.Join(", ", ownChain.ChainStatus.Select(status => status.Status))}");
        }

        return built && leadsToCa;
    }
}
