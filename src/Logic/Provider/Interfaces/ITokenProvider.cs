/*
 * Declares the holder of a session's tokens. It keeps claims, authentication and authorization
 * data with their validity, and raises events when the claims change, when they expire and when
 * entitlements change (awaited asynchronously). It also finds tokens by site or token id.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

using Shared.Client.Tokens;

public interface ITokenProvider
{
    event Action<AuthenticationData?>? OnClaimsTokenUpdated;

    event Action? OnClaimsTokenExpired;

    event Func<AuthorizationData, Task>? OnEntitlementTokensUpdated;

    ClaimsToken? ClaimsToken { get; set; }

    AuthenticationData? AuthenticationData { get; set; }

    AuthorizationData? AuthorizationData { get; set; }

    TokenValidity ClaimsTokenValidity { get; set; }

    TokenValidity EntitlementTokensValidity { get; set; }

    (string DebugName, string Id, string Hostname, string LogsPackagePath) SendLogs { set; }

    EntitlementToken? GetEntitlementToken(string siteId);

    void GatewaysUpdated();

    /// <summary>
    /// In TokenProvider, a timeLeft above zero marks the token expiring, while null or zero marks
    /// it expired.
    /// </summary>
    bool UpdateTokenId(string? tokenId, int? timeLeft = null);

    bool RefreshClaimsToken(string? tokenId);

    void CleanUp();
}
