/*
 * Drives the client's session with a controller through a periodic ProcessAsync call. An
 * increasing retry timer gates each call, which runs InternalProcessAsync and turns known
 * certificate, HTTP, IO and parsing failures into log entries or a CA switch. The private
 * _tokenUpdateStatus value decides which token step runs next; the predicate helpers read it
 * together with the API's initialization flag, the token provider and the certificate provider.
 * Token renewal, MFA and password warnings are handed to the user-action life cycle as
 * consumables, and their callbacks move the status forward. DisposeAsync logs out with a
 * three-second limit and then cleans up the API.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using IOErrorMessageException = Shared.Client.Logic.Exceptions.IOErrorMessageException;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        /// <summary>
        /// Created lazily by InitializeProviderHandler and kept afterwards; it is null until that
        /// first call.
        /// </summary>
        private ProviderHandler? _providerHandler;

        public event LogoutDelegate OnLogout;
        public event RefreshSelectedProfileDelegate OnRefreshSelectedProfile;
        /// <summary>
        /// Initialized with a handler returning false, so the event has a delegate to invoke even
        /// when nobody has subscribed.
        /// </summary>
        public event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync = () => Task.FromResult(false);

        /// <summary>
        /// Starts at the enum default, NoUpdate, until a step assigns it; the Should... predicates
        /// below read it to choose the next token action.
        /// </summary>
        private TokenUpdateStatus _tokenUpdateStatus;
        /// <summary>
        /// Starts true and is set true again after every new claims token, so each fresh token
        /// allows another next-CA check.
        /// </summary>
        private bool _checkNextCaCertificate = true;

        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly RetryTimer
            _controllerRetryTimer; // The purpose of ControllerRetryTimer is to continuously control the controller responses and transitions to the controller state.
        private readonly RetryTimer _updateDeviceClaimsRetryTimer;
        private readonly ControllerApi _controllerApi;
        private readonly ISiteStatusProvider _siteStatusProvider;

        public ControllerLogic(
            ControllerUrl controllerUrl,
            IdentityProvider identityProvider,
            ControllerApi controllerApi,
            UserActionLifeCycleLogic userActionLifeCycleLogic,
            ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider,
            ISiteStatusProvider siteStatusProvider,
            int updateDeviceClaimsFrequencySeconds
        )
        {
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _siteStatusProvider = siteStatusProvider;
            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;
            // Both validities start as Valid, so the first rounds treat existing tokens as usable
            // until a later step changes them.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;

            // The controller timer uses an increasing retry delay, while the device-claims timer
            // uses the fixed interval passed to the constructor.
            _controllerRetryTimer = new RetryTimerIncreasing();
            _updateDeviceClaimsRetryTimer = new RetryTimer(updateDeviceClaimsFrequencySeconds);
            _certificateProvider = certificateProvider;
        }

        public async Task DisposeAsync()
        {
            try
            {
                Log.Info("Logging out from controller.");
                // WaitAsync stops waiting after three seconds and throws TimeoutException, which
                // is caught below, so a hanging logout cannot delay cleanup beyond that limit.
                await _controllerApi.LogOutAsync().WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                Log.Debug("Logout successful.");
            }
            catch (TimeoutException)
            {
                Log.Info("Logout timed out after 3 seconds.");
            }
            catch (Exception ex)
            {
                Log.Info($"Logout failed. Reason: {ex.Message}");
            }

            Log.Debug("Cleaning up controller API.");
            // Runs after the try/catch, so cleanup happens whether logout succeeded, failed or
            // timed out.
            _controllerApi.CleanUp();
        }

        // Called when a network is back up after a network fallback
        // We don't know how long the retry timer has been sleeping
        // (Don't wait too long until our next attempt)
        public void ResetRetryTimer()
        {
            Log.Info("Network should be back up. Let's reset the controller retry timer.");
            _controllerRetryTimer.ResetToDefault();
        }

        public async Task ProcessAsync(Time currentTime)
        {
            // Returns at once while the timer is not due, so callers can invoke this on every tick
            // without extra requests.
            if (!_controllerRetryTimer.IsDue(currentTime)) return;
            try
            {
                // The timer is started before the work. If an exception escapes, the reset below
                // is skipped, and the next attempt waits for the timer's delay.
                _controllerRetryTimer.Start(currentTime);
                await InternalProcessAsync(currentTime);
                // Reached only on success; it returns the delay to its default after any earlier
                // failures.
                _controllerRetryTimer.ResetToDefault();
            }
            catch (CertificateInvalidException e) when (e.InvalidCa)
            {
                // The two branches toggle. A CA failure while already trying the next CA falls
                // back to NoUpdate, and any other CA failure switches to NextCaCert. Consecutive
                // CA failures therefore alternate between the current and the next CA.
                if (_certificateProvider.CertificationForceUpdate ==
                    CertificationForceUpdate.NextCaCert)
                {
                    // If checking of next CA failing, this means that the current CA is valid
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {e.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                }
                else
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {e.Message}");
                    _certificateProvider.CertificationForceUpdate =
                        CertificationForceUpdate.NextCaCert;
                }
            }
            catch (HttpNotAcceptableException e)
            {
                // A not-acceptable response is rethrown as an API-version error, the only case
                // here that reaches the caller; every other caught type is only logged.
                throw new Logic.Exceptions.ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOErrorMessageException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (HttpInternalServerException e)
            {
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
            }
        }

        private void InitializeProviderHandler()
        {
            // The ??= creates the handler on the first call only; later calls keep the same
            // instance.
            _providerHandler ??= _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider);
        }

        private void UpdateOrRenewClaimsToken()




        {
            // Providers that need a UI action must go through full token renewal, while the others
            // can update the claims token directly.
            _tokenUpdateStatus = _identityProvider.RequireUiAction
                ? TokenUpdateStatus.StartTokenRenewal
                : TokenUpdateStatus.UpdateClaimsToken;
        }

        private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract? onBoardingRestErrorContract)
        {
            Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
            // Set before the hand-off so that TokenRenewalOngoingOrWaitingForMfa holds back VPN
            // certificate updates until the user answers.
            _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;
            await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);
            // A new token continues in HandleNewClaimsTokenAsync, and an expired authentication
            // returns the status to UpdateClaimsToken. The third callback logs out with an
            // internal-error message, and the fourth raises the collective failover event.
            await _userActionLifeCycleLogic.ConsumeAsync(new RenewalMfaConsumable(
                                                             onBoardingRestErrorContract?.OtpMessage,
                                                             HandleNewClaimsTokenAsync,
                                                             HandleAuthenticationForMfaExpired,
                                                             () => OnLogout?.Invoke(ignoreLogoutBanner: false, new ErrorMessage(Resources.DisplayMessages.InternalError)),
                                                             async () => await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false)
                                                         ));
        }

        private void HandleAuthenticationForMfaExpired()
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }

        private async Task HandleNewClaimsTokenAsync(PostAuthenticationResponse authResponse)
        {
            // With no warning, pending password-expiration requests are removed; otherwise a
            // warning with its message and expiry date is queued for the user.
            if (authResponse.PasswordWarning == null)
            {
                await _userActionLifeCycleLogic.RemoveRequestsAsync(typeof(PasswordExpirationAction)).ConfigureAwait(false);
            }
            else
            {
                await _userActionLifeCycleLogic.ConsumeAsync(
                    new PasswordWarningConsumable(
                        authResponse.PasswordWarning.Message, authResponse.PasswordWarning.Expires)
                ).ConfigureAwait(false);
            }

            // A new claims token leads on to the entitlement update and re-enables the next-CA
            // check.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            _checkNextCaCertificate = true;
        }

        private bool ShouldInitialize()
        {
            // Initialization waits until a CA certificate is available and stops applying once the
            // API reports itself initialized.
            return !_controllerApi.IsInitialized && _certificateProvider.CaCertificate != null;
        }

        private bool ShouldRefreshClaimsToken()
        {
            if (!_controllerApi.IsInitialized)
            {
                return false;
            }

            return _tokenUpdateStatus is TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken()
        {
            if (!_controllerApi.IsInitialized)
            {
                return false;
            }

            return _tokenUpdateStatus is TokenUpdateStatus.UpdateClaimsToken;
        }

        private bool ShouldUpdateEntitlementToken()
        {
            // Entitlements are fetched only with a Valid claims token; any other validity skips
            // this step regardless of the status.
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
            {
                return false;
            }

            return _tokenUpdateStatus is TokenUpdateStatus.UpdateEntitlement;
        }

        private bool TokenRenewalOngoingOrWaitingForMfa()
        {
            return _tokenUpdateStatus is TokenUpdateStatus.TokenRenewalOngoing or TokenUpdateStatus.WaitingForMfa;
        }

        private bool ShouldUpdateVpnCertificate()
        {
            // Example: an initialized API with no VPN certificate and a non-expired claims token
            // still gets no certificate while the status is WaitingForMfa.
            return _controllerApi.IsInitialized &&
                (_certificateProvider.VpnCertificate == null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert) &&
                _tokenProvider.ClaimsToken != null && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
                !TokenRenewalOngoingOrWaitingForMfa();
        }

        private bool ShouldCheckNextCaCertificate()
        {
            // All three conditions must hold; the flag alone does nothing before initialization or
            // without a claims token.
            return _controllerApi.IsInitialized && _tokenProvider.ClaimsToken != null && _checkNextCaCertificate;
        }

        private bool ShouldUpdateDeviceClaims(Time time)
        {
            // A suspended site or an expired claims token blocks the update even when the timer is
            // due.
            return  !_siteStatusProvider.Suspended
                    && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired
                    && _updateDeviceClaimsRetryTimer.IsDue(time);
        }
        public void ForceDeviceClaimUpdate()
        {
            // Marking the timer Due lets the next ShouldUpdateDeviceClaims pass its timer
            // condition without waiting for the configured interval.
            _updateDeviceClaimsRetryTimer.State = RetryTimer.TimerState.Due;
        }

        private async Task InitiateTokenRenewalAsync()
        {
            // Set before the consumable is queued, so VPN certificate updates stay blocked during
            // the UI renewal; the completion callback then moves the status to UpdateClaimsToken.
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
            await _userActionLifeCycleLogic.ConsumeAsync(
                new TokenRenewalConsumable
                (
                 tokenRenewalCompleted: () => { _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken; }
                )
            );
        }

        /// <summary>
        /// Only one of these values is held at a time, in _tokenUpdateStatus.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal, // UI required
            TokenRenewalOngoing, // UiActionLifeCycleConsumable processing
            RefreshClaimsToken, // UI should not be asked for new credentials
            WaitingForMfa, // Wait for user response to 2FA request before doing anything else
        }
    }
}
