using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        /// <summary>
        /// One pass of controller upkeep for a signed-in session, in this order: initialize the
        /// controller link, move to the next CA after a CA failure, turn expiring or expired tokens
        /// into the matching update, refresh or update the claims token, update the entitlement
        /// tokens, the VPN certificate, look for a next CA certificate, and update the device claims
        /// when their timer is due. Each step runs only when its Should* check allows it; an
        /// exception ends the pass and ProcessAsync retries later.
        /// </summary>
        private async Task InternalProcessAsync(Time currentTime)
        {
            if (ShouldInitialize())
            {
                Log.Info($"Initializing controller '{_controllerUrl}'.");
                await _controllerApi.InitializeAsync(_controllerUrl, _certificateProvider.CaCertificate).ConfigureAwait(false);
            }

            // ProcessAsync asks for the next CA after a CA failure: move to it, as a claims token
            // refresh does.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                await _controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false);
            }

            InitializeProviderHandler();
            TakeTokenValidity();

            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
            {
                await InitiateTokenRenewalAsync().ConfigureAwait(false);
            }

            if (ShouldRefreshClaimsToken())
            {
                await RefreshClaimsTokenAsync().ConfigureAwait(false);
            }

            if (ShouldUpdateClaimsToken())
            {
                await UpdateClaimsTokenAsync().ConfigureAwait(false);
            }

            if (ShouldUpdateEntitlementToken())
            {
                await UpdateEntitlementTokensAsync().ConfigureAwait(false);
            }

            if (ShouldUpdateVpnCertificate() && !await _controllerApi.UpdateVpnCertificateAsync().ConfigureAwait(false))
            {
                Log.Warn($"VPN certificate could not be updated from '{_controllerUrl}'.");
            }

            if (ShouldCheckNextCaCertificate() && _certificateProvider is CertificateProvider certificateProvider)
            {
                _checkNextCaCertificate = false;
                await certificateProvider.RetrieveNextCaCertificateAsync(_controllerUrl, _controllerApi).ConfigureAwait(false);
            }

            // Authentication has just collected the device claims, so the schedule starts now.
            if (_updateDeviceClaimsRetryTimer.State == RetryTimer.TimerState.Idle)
            {
                _updateDeviceClaimsRetryTimer.Start(currentTime);
            }

            if (ShouldUpdateDeviceClaims(currentTime))
            {
                _updateDeviceClaimsRetryTimer.Start(currentTime);
                await _controllerApi.StartScheduledDeviceClaimUpdateAsync().ConfigureAwait(false);
                // The entitlements rest on the device claims, so they follow.
                if (_tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                }
            }
        }

        /// <summary>
        /// Tokens near or past their expiry time become expiring or expired. With no update under
        /// way, an expiring claims token is refreshed, an expired one updated (or renewed through the
        /// user), and expiring or expired entitlement tokens updated.
        /// </summary>
        private void TakeTokenValidity()
        {
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Valid && _tokenProvider.ClaimsToken is { Info.ExpiresAt: > 0 } claimsToken &&
                LifetimeValidity(claimsToken, DateTimeOffset.FromUnixTimeSeconds(claimsToken.Info.ExpiresAt), ref _claimsTokenSeen) is { } claimsValidity)
            {
                _tokenProvider.ClaimsTokenValidity = claimsValidity;
            }

            var tokens = _tokenProvider.AuthorizationData?.Tokens;
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Valid && tokens is { Count: > 0 } &&
                LifetimeValidity(tokens, tokens.Min(token => new DateTimeOffset(DateTime.SpecifyKind(token.TokenInfo.ExpirationTime, DateTimeKind.Utc))), ref _entitlementTokensSeen) is { } entitlementValidity)
            {
                _tokenProvider.EntitlementTokensValidity = entitlementValidity;
            }

            if (_tokenUpdateStatus != TokenUpdateStatus.NoUpdate)
            {
                return;
            }

            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expiring)
            {
                _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
            }
            else if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired)
            {
                UpdateOrRenewClaimsToken();
            }
            else if (_tokenProvider.EntitlementTokensValidity is TokenValidity.Expiring or TokenValidity.Expired)
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }
        }

        private (object? Token, DateTimeOffset SeenAt) _claimsTokenSeen;
        private (object? Token, DateTimeOffset SeenAt) _entitlementTokensSeen;

        /// <summary>
        /// Expired once the time has passed, expiring in the last quarter of the time the token had
        /// left when it was first seen here; null while it is good.
        /// </summary>
        private static TokenValidity? LifetimeValidity(object token, DateTimeOffset expiresAt, ref (object? Token, DateTimeOffset SeenAt) seen)
        {
            var now = DateTimeOffset.UtcNow;
            if (!ReferenceEquals(seen.Token, token))
            {
                seen = (token, now);
            }

            if (expiresAt <= now)
            {
                return TokenValidity.Expired;
            }

            return expiresAt - now < (expiresAt - seen.SeenAt) / 4 ? TokenValidity.Expiring : null;
        }

        private async Task RefreshClaimsTokenAsync()
        {
            Log.Info($"Refreshing claims token at '{_controllerUrl}'.");
            try
            {
                var claimsToken = await _controllerApi.RefreshClaimsTokenAsync().ConfigureAwait(false);
                if (claimsToken == null)
                {
                    UpdateOrRenewClaimsToken();
                    return;
                }

                _tokenProvider.ClaimsToken = claimsToken;
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                _checkNextCaCertificate = true;
                // A fallback session takes a renewal as the moment to try the preferred profile.
                if (OnRefreshSelectedProfile?.Invoke() == true)
                {
                    Log.Info("Claims token refreshed in a fallback session; trying the preferred profile again.");
                }
            }
            catch (Exception e) when (e is HttpUnauthorizedException or InvalidClaimsTokenException)
            {
                Log.Info($"Claims token could not be refreshed ({e.Message}).");
                UpdateOrRenewClaimsToken();
            }
        }

        private async Task UpdateClaimsTokenAsync()
        {
            Log.Info($"Updating claims token at '{_controllerUrl}'.");
            try
            {
                var response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider).ConfigureAwait(false);
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
                await HandleNewClaimsTokenAsync(response).ConfigureAwait(false);
            }
            catch (HttpPreconditionFailedException e)
            {
                await HandleLoginMfaAsync(e.Body.ToObject<OnBoardingRestErrorContract>()).ConfigureAwait(false);
            }
            catch (HttpUnauthorizedException)
            {
                // The provider's credentials are no longer accepted: only the user can renew them.
                Log.Info($"Claims token update at '{_controllerUrl}' was refused; asking the user.");
                _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
            }
        }

        private async Task UpdateEntitlementTokensAsync()
        {
            try
            {
                var authorizationData = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                if (authorizationData?.Tokens is { Count: > 0 })
                {
                    _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
                    return;
                }

                Log.Warn($"No entitlement token from '{_controllerUrl}' any more; signing out.");
                OnLogout?.Invoke(ignoreLogoutBanner: false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
            }
            catch (Exception e) when (e is HttpUnauthorizedException or InvalidClaimsTokenException)
            {
                Log.Info($"Entitlement update refused ({e.Message}); the claims token is updated first.");
                UpdateOrRenewClaimsToken();
            }
        }
    }
}
