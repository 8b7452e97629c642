namespace Shared.Client.Logic.Provider;

using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

/// <summary>
/// Holds the tokens of the signed-in session and tells its listeners when they change. A gateway
/// that reports a token id as renewed or revoked makes that token expiring (time left) or expired.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private ClaimsToken? _claimsToken;
    private AuthenticationData? _authenticationData;
    private AuthorizationData? _authorizationData;
    private TokenValidity _claimsTokenValidity;

    public event Action<AuthenticationData?>? OnClaimsTokenUpdated;

    public event Action? OnClaimsTokenExpired;

    public event Func<AuthorizationData, Task>? OnEntitlementTokensUpdated;

    /// <summary>
    /// Raised when a gateway asked for the logs and the package is ready to upload.
    /// </summary>
    public event Action<(string DebugName, string Id, string Hostname, string LogsPackagePath)>? OnSendLogs;

    /// <summary>
    /// A new token is valid and is announced with the authentication data it now belongs to.
    /// </summary>
    public ClaimsToken? ClaimsToken
    {
        get => _claimsToken;
        set
        {
            _claimsToken = value;
            if (_authenticationData != null)
            {
                _authenticationData.ClaimsToken = value;
            }

            if (value != null)
            {
                ClaimsTokenValidity = TokenValidity.Valid;
                OnClaimsTokenUpdated?.Invoke(_authenticationData);
            }
        }
    }

    public AuthenticationData? AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            ClaimsToken = value?.ClaimsToken;
        }
    }

    /// <summary>
    /// New entitlement tokens are valid and announced; listeners run in the background.
    /// </summary>
    public AuthorizationData? AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            if (value != null)
            {
                EntitlementTokensValidity = TokenValidity.Valid;
                AnnounceEntitlementTokens(value);
            }
        }
    }

    public TokenValidity ClaimsTokenValidity
    {
        get => _claimsTokenValidity;
        set
        {
            var changed = _claimsTokenValidity != value;
            _claimsTokenValidity = value;
            if (changed && value == TokenValidity.Expired)
            {
                OnClaimsTokenExpired?.Invoke();
            }
        }
    }

    public TokenValidity EntitlementTokensValidity { get; set; }

    public (string DebugName, string Id, string Hostname, string LogsPackagePath) SendLogs
    {
        set => OnSendLogs?.Invoke(value);
    }

    /// <summary>
    /// The token of the site with this name (or id).
    /// </summary>
    public EntitlementToken? GetEntitlementToken(string siteId) =>
        _authorizationData?.Tokens?.Find(token => token.SiteInfo.Name == siteId || token.SiteInfo.Id == siteId);

    /// <summary>
    /// A site's gateway list changed in place: listeners get the entitlement tokens again.
    /// </summary>
    public void GatewaysUpdated()
    {
        if (_authorizationData != null)
        {
            AnnounceEntitlementTokens(_authorizationData);
        }
    }

    /// <summary>
    /// Marks the claims token or the entitlement tokens with this id expiring when time is left,
    /// expired otherwise. False when no held token has the id.
    /// </summary>
    public bool UpdateTokenId(string? tokenId, int? timeLeft = null)
    {
        var validity = timeLeft > 0 ? TokenValidity.Expiring : TokenValidity.Expired;
        if (tokenId != null && _claimsToken?.Info?.TokenId == tokenId)
        {
            Log.Info($"Claims token {tokenId} is {validity}.");
            ClaimsTokenValidity = validity;
            return true;
        }

        if (tokenId != null && _authorizationData?.Tokens?.Any(token => token.TokenInfo.TokenId == tokenId) == true)
        {
            Log.Info($"Entitlement token {tokenId} is {validity}.");
            EntitlementTokensValidity = validity;
            return true;
        }

        Log.Info($"No held token has the id '{tokenId}'.");
        return false;
    }

    /// <summary>
    /// Asks for a fresh claims token when the id is that of the held one.
    /// </summary>
    public bool RefreshClaimsToken(string? tokenId)
    {
        if (_claimsToken == null || (tokenId != null && _claimsToken.Info?.TokenId != tokenId))
        {
            return false;
        }

        ClaimsTokenValidity = TokenValidity.Expiring;
        return true;
    }

    public void CleanUp()
    {
        _claimsToken = null;
        _authenticationData = null;
        _authorizationData = null;
        _claimsTokenValidity = TokenValidity.Valid;
        EntitlementTokensValidity = TokenValidity.Valid;
    }

    private void AnnounceEntitlementTokens(AuthorizationData authorizationData) => _ = Task.Run(async () =>
    {
        try
        {
            await AsyncEvent.InvokeAsync(OnEntitlementTokensUpdated, authorizationData).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Error($"Handling new entitlement tokens failed: {e}");
        }
    });
}
