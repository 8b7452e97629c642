// Stand-in for the collective (controller and gateways) of the VPN client: not the real product.
// The controller's REST routes, checked against collective.json: CA, identity providers, sign-in,
// claims and entitlement tokens (JWTs signed by the CA), client certificate signing, logout, logs.
namespace Collective.Controller;

using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

public static class ControllerRoutes
{
    private static readonly JsonNodeOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };

    public static void Map(WebApplication app, CollectiveServer server)
    {
        var revokedTokenIds = new ConcurrentDictionary<string, bool>();
        var onBoardingCookies = new ConcurrentDictionary<string, string>();
        CollectiveData data = server.Data;
        var signIn = new SignInRoutes(server);

        // A client that speaks a newer API than this controller gets 406.
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.TryGetValue("Api-Version", out var version) && (!int.TryParse(version, out var number) || number > data.MaxApiVersion))
            {
                await WriteAsync(context, 406, new JsonObject { ["message"] = $"API version {version} is not supported. Highest: {data.MaxApiVersion}." });
                return;
            }

            await next(context);
        });

        // The signed-in user of the bearer (Base64 of {"claimsToken": ...}); null for 401.
        UserEntry? Authorize(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
            {
                return null;
            }

            try
            {
                var bearer = JsonNode.Parse(Convert.FromBase64String(header[7..]), CaseInsensitive);
                var claims = server.Ca.ReadJwt(bearer?["claimsToken"]?.GetValue<string>());
                var tokenId = claims?["tokenId"]?.GetValue<string>();
                return tokenId == null || revokedTokenIds.ContainsKey(tokenId) ? null : data.Users.Find(user => user.DistinguishedName == claims!["distinguishedName"]?.GetValue<string>());
            }
            catch (Exception e) when (e is FormatException or JsonException)
            {
                return null;
            }
        }

        RequestDelegate Authorized(Func<HttpContext, UserEntry, Task> handler) => async context =>
        {
            if (Authorize(context) is { } user)
            {
                await handler(context, user);
            }
            else
            {
                await WriteAsync(context, 401, new JsonObject { ["message"] = "The claims token is not valid." });
            }
        };

        // The user of a sign-in request whose password checks out; writes the 401 otherwise.
        async Task<(UserEntry? User, JsonNode? Login)> SignInAsync(HttpContext context)
        {
            var login = await ReadAsync(context);
            var provider = data.IdentityProviders.Find(idp => string.Equals(idp.Name, login?["providerName"]?.GetValue<string>(), StringComparison.OrdinalIgnoreCase));
            var user = provider?.Type != "Credentials" ? (provider == null ? null : signIn.ExternalUser(provider, login)) : data.Users.Find(user =>
                string.Equals(user.Name, login?["username"]?.GetValue<string>(), StringComparison.OrdinalIgnoreCase) && user.IdentityProvider == provider.Name && user.Password == login?["password"]?.GetValue<string>());
            if (user == null)
            {
                await WriteAsync(context, 401, new JsonObject { ["message"] = "Invalid user name or password." });
                return (null, login);
            }

            return (user, login);
        }

        string ClaimsToken(UserEntry user) => server.Ca.CreateJwt(new JsonObject
        {
            ["tokenId"] = Guid.NewGuid().ToString(),
            ["username"] = user.Name,
            ["distinguishedName"] = user.DistinguishedName,
            ["identityProvider"] = user.IdentityProvider,
            ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["exp"] = DateTimeOffset.UtcNow.Add(data.ClaimsTokenLifetime).ToUnixTimeSeconds(),
        });

        JsonObject AuthenticationResponse(UserEntry user, string? onBoardingCookie = null) => new()
        {
            ["claimsToken"] = ClaimsToken(user),
            ["onDemandClaims"] = new JsonArray(data.OnDemandClaims.Select(command => (JsonNode)new JsonObject { ["command"] = command }).ToArray()),
            ["deviceScriptChecksums"] = new JsonArray(),
            ["verifiedDnsNamesJwts"] = new JsonArray(),
            ["onBoardingCookie"] = onBoardingCookie,
            ["inactivityTimeoutMinutes"] = data.InactivityTimeoutMinutes,
        };

        JsonObject Certificate(string? pem) => new() { ["certificate"] = pem };

        JsonObject? Provider(IdentityProviderEntry? idp) => idp == null ? null : new() { ["id"] = idp.Id, ["name"] = idp.Name, ["type"] = idp.Type };

        app.MapGet("/certificate-authority/ca/", (HttpContext context) => WriteAsync(context, 200, Certificate(server.Ca.Pem)));
        app.MapGet("/certificate-authority/ca/next", Authorized((context, _) => server.NextCa == null
            ? WriteAsync(context, 404, new JsonObject { ["message"] = "No next CA." })
            : WriteAsync(context, 200, Certificate(server.NextCa.Pem))));
        app.MapGet("/identity-providers/{name}", (HttpContext context, string name) =>
            WriteAsync(context, Provider(data.IdentityProviders.Find(idp => idp.Name == name))));
        app.MapGet("/identity-providers/by-id/{id}", (HttpContext context, string id) =>
            WriteAsync(context, Provider(data.IdentityProviders.Find(idp => idp.Id.ToString() == id))));

        app.MapPost("/authentication/", async context =>
        {
            var (user, login) = await SignInAsync(context);
            if (user == null)
            {
                return;
            }

            var cookie = login?["onBoardingCookie"]?.GetValue<string>();
            if (SignInRoutes.NeedsSecondFactor(user) && (cookie == null || onBoardingCookies.GetValueOrDefault(cookie) != user.DistinguishedName))
            {
                await WriteAsync(context, 412, new JsonObject { ["otpRequired"] = true, ["otpMessage"] = "Enter the on-boarding code.", ["username"] = user.Name });
                return;
            }

            await WriteAsync(context, 200, AuthenticationResponse(user));
        });
        app.MapPost("/authentication/on-boarding/otp/initialize/", async context =>
        {
            if ((await SignInAsync(context)).User is { } user)
            {
                await WriteAsync(context, 200, signIn.Seed(user));
            }
        });
        app.MapPost("/authentication/on-boarding/otp/", async context =>
        {
            var (user, login) = await SignInAsync(context);
            if (user == null)
            {
                return;
            }

            if (!await signIn.CheckSecondFactorAsync(user, login?["otp"]?["otp"]?.GetValue<string>()))
            {
                await WriteAsync(context, 401, new JsonObject { ["message"] = "Invalid on-boarding code." });
                return;
            }

            var cookie = Guid.NewGuid().ToString("N");
            onBoardingCookies[cookie] = user.DistinguishedName;
            await WriteAsync(context, 200, AuthenticationResponse(user, cookie));
        });
        app.MapGet("/authentication/refresh-token", Authorized((context, user) => WriteAsync(context, 200, new JsonObject { ["claimsToken"] = ClaimsToken(user) })));
        app.MapPost("/authentication/logout/", Authorized((context, _) =>
        {
            var bearer = JsonNode.Parse(Convert.FromBase64String(context.Request.Headers.Authorization.ToString()[7..]), CaseInsensitive);
            revokedTokenIds[server.Ca.ReadJwt(bearer?["claimsToken"]?.GetValue<string>())!["tokenId"]!.GetValue<string>()] = true;
            return WriteAsync(context, 200, new JsonObject());
        }));

        app.MapGet("/authorization/", Authorized((context, user) =>
        {
            var tokens = new JsonArray();
            foreach (var (site, index) in data.Sites.Where(site => user.Sites.Contains(site.Name)).Select((site, index) => (site, index)))
            {
                var expires = DateTimeOffset.UtcNow.Add(data.EntitlementTokenLifetime);
                tokens.Add(server.Ca.CreateJwt(new JsonObject
                {
                    ["siteInfo"] = new JsonObject
                    {
                        ["id"] = site.Id, ["name"] = site.Name, ["description"] = site.Description, ["apiVersion"] = data.MaxApiVersion,
                        ["gateways"] = JsonSerializer.SerializeToNode(site.Gateways, CollectiveData.Json),
                        ["connectionBrokers"] = new JsonArray(), ["routes"] = JsonSerializer.SerializeToNode(site.Routes), ["excludedRoutes"] = new JsonArray(),
                    },
                    ["tokenInfo"] = new JsonObject
                    {
                        ["tokenId"] = Guid.NewGuid().ToString(), ["expirationTime"] = expires.UtcDateTime,
                        ["allocatedIpv4"] = $"10.255.{data.Users.IndexOf(user) % 250}.{index + 2}", ["allocatedIpv6"] = $"fd00::{data.Users.IndexOf(user) + 1:x}:{index + 2:x}",
                    },
                    ["siteEntitlements"] = new JsonObject
                    {
                        ["totalCount"] = site.Entitlements.Count,
                        ["entitlements"] = JsonSerializer.SerializeToNode(site.Entitlements, CollectiveData.Json),
                        ["brokeredEntitlements"] = new JsonArray(),
                    },
                    ["exp"] = expires.ToUnixTimeSeconds(),
                }));
            }

            return WriteAsync(context, 200, new JsonObject
            {
                ["entitlementTokens"] = tokens,
                ["clientSettings"] = data.ClientSettings?.DeepClone(),
                ["helpUrl"] = data.HelpUrl,
                ["messageOfTheDay"] = data.MessageOfTheDay,
                ["profileSettings"] = data.ProfileSettings?.DeepClone(),
                ["clientUpdateUrl"] = data.ClientUpdateFile == null ? null : $"{server.ControllerUrl}client-update/{Uri.EscapeDataString(data.ClientUpdateFile)}",
            });
        }));
        app.MapPost("/certificate-authority/csr/client/", Authorized(async (context, user) =>
        {
            var publicKey = (await ReadAsync(context))?["publicKey"]?.GetValue<string>();
            try
            {
                await WriteAsync(context, 200, Certificate(server.Ca.SignPublicKey(publicKey ?? "", user.DistinguishedName, TimeSpan.FromDays(1))));
            }
            catch (ArgumentException)
            {
                await WriteAsync(context, 400, new JsonObject { ["message"] = "The public key is not a PEM RSA key." });
            }
        }));
        signIn.Map(app, Authorized, AuthenticationResponse);
        app.MapGet("/device-scripts/download", Authorized((context, _) => WriteAsync(context, 200, new JsonObject { ["data"] = new JsonArray() })));
        app.MapPost("/logs/{id}", Authorized(async (context, _) =>
        {
            var id = context.Request.RouteValues["id"]?.ToString() ?? "";
            if (id.Length == 0 || id.Any(c => !char.IsLetterOrDigit(c) && c != '-'))
            {
                await WriteAsync(context, 400, new JsonObject { ["message"] = "Invalid log id." });
                return;
            }

            var folder = Directory.CreateDirectory(Path.Combine(server.DataFolder, "logs")).FullName;
            await using (var file = File.Create(Path.Combine(folder, $"{id}-{context.Request.Query["hostname"]}.zip".Replace('/', '_'))))
            {
                await context.Request.Body.CopyToAsync(file);
            }

            await WriteAsync(context, 200, new JsonObject());
        }));
    }

    private static Task WriteAsync(HttpContext context, JsonObject? body) =>
        body == null ? WriteAsync(context, 404, new JsonObject { ["message"] = "Not found." }) : WriteAsync(context, 200, body);

    private static async Task WriteAsync(HttpContext context, int status, JsonNode body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(body.ToJsonString(), Encoding.UTF8);
    }

    private static async Task<JsonNode?> ReadAsync(HttpContext context)
    {
        try
        {
            return await JsonNode.ParseAsync(context.Request.Body, CaseInsensitive);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
