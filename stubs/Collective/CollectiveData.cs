// Stand-in for the collective (controller and gateways) of the VPN client: not the real product.
// The users, identity providers and sites it knows, read from collective.json in its data folder.
namespace Collective;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

public sealed class CollectiveData
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public List<IdentityProviderEntry> IdentityProviders { get; set; } = new();

    public List<UserEntry> Users { get; set; } = new();

    public List<SiteEntry> Sites { get; set; } = new();

    /// <summary>Client settings handed out with the entitlements, e.g. {"keepMeSignedIn": "Enabled"}.</summary>
    public JsonObject? ClientSettings { get; set; }

    public string? HelpUrl { get; set; }

    /// <summary>Device claims the controller asks each client for at authentication, e.g. ["os", "hostname"].</summary>
    public List<string> OnDemandClaims { get; set; } = new();

    public string? MessageOfTheDay { get; set; }

    public int ClaimsTokenMinutes { get; set; } = 60;

    public int EntitlementTokenMinutes { get; set; } = 60;

    /// <summary>When above 0, the lifetime of claims tokens in seconds instead of ClaimsTokenMinutes.</summary>
    public int ClaimsTokenSeconds { get; set; }

    /// <summary>When above 0, the lifetime of entitlement tokens in seconds instead of EntitlementTokenMinutes.</summary>
    public int EntitlementTokenSeconds { get; set; }

    [JsonIgnore]
    public TimeSpan ClaimsTokenLifetime => ClaimsTokenSeconds > 0 ? TimeSpan.FromSeconds(ClaimsTokenSeconds) : TimeSpan.FromMinutes(ClaimsTokenMinutes);

    [JsonIgnore]
    public TimeSpan EntitlementTokenLifetime => EntitlementTokenSeconds > 0 ? TimeSpan.FromSeconds(EntitlementTokenSeconds) : TimeSpan.FromMinutes(EntitlementTokenMinutes);

    /// <summary>Profile configurations handed out with the entitlements (profileSettings), as the client reads them.</summary>
    public JsonObject? ProfileSettings { get; set; }

    /// <summary>A file in the data folder's client-update folder, announced as the client update and served at /client-update/{name}.</summary>
    public string? ClientUpdateFile { get; set; }

    public int InactivityTimeoutMinutes { get; set; }

    /// <summary>Highest client API version (request header Api-Version) answered; higher gets 406.</summary>
    public int MaxApiVersion { get; set; } = 20;

    /// <summary>When true the collective also has a next CA, served at /certificate-authority/ca/next.</summary>
    public bool NextCa { get; set; }

    public static CollectiveData LoadOrCreate(string dataFolder)
    {
        var path = Path.Combine(dataFolder, "collective.json");
        if (!File.Exists(path))
        {
            File.WriteAllText(path, JsonSerializer.Serialize(CreateDefault(), Json));
        }

        return JsonSerializer.Deserialize<CollectiveData>(File.ReadAllText(path), Json)!;
    }

    private static CollectiveData CreateDefault() => new()
    {
        IdentityProviders = [new() { Id = Guid.NewGuid(), Name = "local", Type = "Credentials" }],
        Users =
        [
            new() { Name = "alice", Password = "alice-password", IdentityProvider = "local", Sites = ["Site A"] },
            new() { Name = "bob", Password = "bob-password", IdentityProvider = "local" },
        ],
        Sites =
        [
            new()
            {
                Id = Guid.NewGuid(), Name = "Site A", Description = "First site", Routes = ["10.10.0.0/16"],
                Gateways = [new() { Name = "gateway-a1", Host = "127.0.0.1" }],
                Entitlements = [new() { Name = "Intranet", PolicyNames = ["Employees"] }],
            },
        ],
    };
}

public sealed class IdentityProviderEntry
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "";

    /// <summary>Credentials, Saml or Certificate.</summary>
    public string Type { get; set; } = "Credentials";
}

public sealed class UserEntry
{
    public string Name { get; set; } = "";

    public string Password { get; set; } = "";

    public string IdentityProvider { get; set; } = "";

    /// <summary>Names of the sites the user is entitled to.</summary>
    public List<string> Sites { get; set; } = new();

    /// <summary>When set, a new device must be on-boarded with this one-time code (412 first).</summary>
    public string? OnBoardingOtp { get; set; }

    /// <summary>A second factor asked for at every sign-in of a new device and for OTP remedies: Totp (code of TotpSecret), Push or Fido2.</summary>
    public string? Mfa { get; set; }

    /// <summary>Base64 public key (SubjectPublicKeyInfo, P-256) of the user's security key (Mfa Fido2); the first key that answers registers when none.</summary>
    public string? Fido2PublicKey { get; set; }

    /// <summary>Base32 secret of the user's TOTP codes (Mfa Totp).</summary>
    public string? TotpSecret { get; set; }

    [JsonIgnore]
    public string DistinguishedName => $"CN={Name},OU={IdentityProvider}";
}

public sealed class SiteEntry
{
    public Guid Id { get; set; }

    public string Name { get; set; } = "";

    public string? Description { get; set; }

    public List<string> Routes { get; set; } = new();

    public List<GatewayEntry> Gateways { get; set; } = new();

    public List<EntitlementEntry> Entitlements { get; set; } = new();
}

public sealed class GatewayEntry
{
    public string Name { get; set; } = "";

    public string Host { get; set; } = "";

    public string VpnProtocol { get; set; } = "Tls";

    public int Weight { get; set; } = 1;
}

public sealed class EntitlementEntry
{
    public string Name { get; set; } = "";

    public List<string> PolicyNames { get; set; } = new();

    /// <summary>Apps of the entitlement: {"name", "url"} or {"name", "host", "port"}.</summary>
    public List<JsonObject> AppShortcuts { get; set; } = new();
}
