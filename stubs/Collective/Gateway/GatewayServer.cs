// Stand-in for the collective (controller and gateways) of the VPN client: not the real product.
// The gateways: one TLS listener on 127.0.0.1 per gateway of collective.json, speaking the control
// packet framing of the client's tunnel (READY, PING/PONG, JSONRPC, fragments, zlib). They check the
// client certificate against the CA, answer the client's control-channel requests (login, token
// update, unreachable sites) with real checks of the JWTs, and send the client's JSON-RPC methods
// to connected clients on request.
namespace Collective.Gateway;

using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

public sealed class GatewayServer : IAsyncDisposable
{
    private readonly CollectiveServer _server;
    private readonly List<TcpListener> _listeners = new();
    private readonly List<GatewayConnection> _connections = new();
    private readonly CancellationTokenSource _stop = new();
    private X509Certificate2? _certificate;

    public GatewayServer(CollectiveServer server)
    {
        _server = server;
    }

    /// <summary>Every request a client made that the gateways accepted: site, method and params.</summary>
    public List<(string Site, string Method, JsonObject Params)> Requests { get; } = new();

    /// <summary>
    /// Listens for each gateway on the port of its host ("127.0.0.1:port"), or on a free one, which
    /// is then written into its host so the entitlement tokens carry it.
    /// </summary>
    public void Start()
    {
        _certificate = _server.Ca.IssueServerCertificate();
        foreach (var site in _server.Data.Sites)
        {
            foreach (var gateway in site.Gateways)
            {
                var separator = gateway.Host.LastIndexOf(':');
                var listener = new TcpListener(IPAddress.Loopback, separator > 0 ? int.Parse(gateway.Host[(separator + 1)..]) : 0);
                listener.Start();
                gateway.Host = $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
                _listeners.Add(listener);
                _ = AcceptAsync(listener, site);
            }
        }
    }

    /// <summary>
    /// Calls the method on every logged-in client (of the site, when given); the JSON-RPC response of each.
    /// </summary>
    public async Task<List<JsonObject>> SendToClientsAsync(string method, JsonNode? parameters, string? site = null)
    {
        List<GatewayConnection> connections;
        lock (_connections)
        {
            connections = _connections.Where(connection => connection.Session != null && (site == null || connection.Site.Name == site)).ToList();
        }

        return (await Task.WhenAll(connections.Select(connection => connection.CallAsync(method, parameters?.DeepClone())))).ToList();
    }

    /// <summary>POST /stand-in/gateway/send {"method", "params", "site"}: the responses of the clients.</summary>
    public void MapAdminRoute(WebApplication app) => app.MapPost("/stand-in/gateway/send", async (HttpContext context) =>
    {
        var body = await JsonNode.ParseAsync(context.Request.Body);
        var responses = await SendToClientsAsync(body?["method"]?.GetValue<string>() ?? "", body?["params"], body?["site"]?.GetValue<string>());
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(new JsonArray(responses.Select(response => (JsonNode)response).ToArray()).ToJsonString());
    });

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listeners.ForEach(listener => listener.Stop());
        lock (_connections)
        {
            _connections.ForEach(connection => connection.Dispose());
        }

        return ValueTask.CompletedTask;
    }

    private async Task AcceptAsync(TcpListener listener, SiteEntry site)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = ServeAsync(client, site);
        }
    }

    private async Task ServeAsync(TcpClient client, SiteEntry site)
    {
        var stream = new SslStream(client.GetStream(), false, (_, certificate, _, _) => certificate != null && IsIssuedByCa(new X509Certificate2(certificate)));
        GatewayConnection? connection = null;
        try
        {
            await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate, ClientCertificateRequired = true }, _stop.Token);
            connection = new GatewayConnection(stream, site, new X509Certificate2(stream.RemoteCertificate!).Subject, this);
            lock (_connections)
            {
                _connections.Add(connection);
            }

            await connection.RunAsync();
        }
        catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            lock (_connections)
            {
                _connections.Remove(connection!);
            }

            stream.Dispose();
            client.Dispose();
        }
    }

    private bool IsIssuedByCa(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(_server.Ca.Certificate);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }

    /// <summary>
    /// The answer to a client request: its result, or a JSON-RPC error (code, message, token id).
    /// </summary>
    internal JsonObject Handle(GatewayConnection connection, string method, JsonObject parameters)
    {
        var site = connection.Site;
        switch (method)
        {
            case "login":
            case "update-tokens":
            {
                if (method == "update-tokens" && connection.Session == null)
                {
                    return Error(-32013, "No session.");
                }

                var claimsJwt = parameters["claimsToken"]?.GetValue<string>();
                var claims = claimsJwt == null ? null : _server.Ca.ReadJwt(claimsJwt);
                if ((claimsJwt != null || method == "login") && (claims == null || !IsSubject(claims["distinguishedName"]?.GetValue<string>(), connection)))
                {
                    return Error(-32010, "The claims token is not valid.", TokenId(claimsJwt));
                }

                var entitlementJwt = parameters["entitlementToken"]?.GetValue<string>();
                var entitlement = entitlementJwt == null ? null : _server.Ca.ReadJwt(entitlementJwt);
                if ((entitlementJwt != null || method == "login") && entitlement?["siteInfo"]?["name"]?.GetValue<string>() != site.Name)
                {
                    return Error(-32012, "The entitlement token is not valid for this site.", TokenId(entitlementJwt));
                }

                var user = _server.Data.Users.Find(user => IsSubject(user.DistinguishedName, connection));
                if (user == null || !user.Sites.Contains(site.Name))
                {
                    return Error(-32016, "Not entitled to this site.");
                }

                connection.Session = claims?["tokenId"]?.GetValue<string>() ?? connection.Session;
                break;
            }

            case "unreachable-sites" when connection.Session == null:
                return Error(-32013, "No session.");
            case "unreachable-sites":
                break;
            default:
                return Error(-32601, $"Unknown method '{method}'.");
        }

        lock (Requests)
        {
            Requests.Add((site.Name, method, parameters));
        }

        return new JsonObject { ["result"] = true };
    }

    private static bool IsSubject(string? distinguishedName, GatewayConnection connection) =>
        distinguishedName?.Replace(", ", ",") == connection.ClientSubject.Replace(", ", ",");

    private static JsonObject Error(int code, string message, string? tokenId = null) =>
        new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["data"] = tokenId } };

    /// <summary>The token id of a JWT (claims or entitlement), read without checking it.</summary>
    private static string? TokenId(string? jwt)
    {
        try
        {
            var payload = jwt!.Split('.')[1].Replace('-', '+').Replace('_', '/');
            var node = JsonNode.Parse(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
            return (node?["tokenInfo"]?["tokenId"] ?? node?["tokenId"])?.GetValue<string>();
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or NullReferenceException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
