/*
 * Wraps a lower-level controller client with the client's sign-in, on-boarding, authorization and
 * certificate workflows. Tokens go into the shared token provider, and on-boarding cookies and CA
 * certificates go into secure storage. Password sign-in and OTP on-boarding both end in
 * HandlePostAuthenticationAsync, which stores the authentication data and starts a device-claims
 * update. UpdateEntitlementTokensAsync then trades the claims token and device-claims token for
 * authorization data. Several calls catch a CertificateInvalidException that flags an invalid CA,
 * switch to the next stored CA through MigrateNextCaCertificateAsync, and retry the request once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Model.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using Log = Shared.Debug.Log;


namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Implements the fetcher interfaces so that RetrieveVpnCertificateAsync can pass this object to
/// the certificate provider, letting the provider reach the controller through it.
/// </summary>
public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
{
	/// <summary>
	/// Created in the constructor and owned by this object; lifecycle calls (CleanUp,
	/// ResetConnection, InitializeAsync) are forwarded to it.
	/// </summary>
	private readonly ControllerCoreApi _coreApi;

	private ISecureStorage _secureStorage;

	private ISystemInformationProvider _systemInformationProvider;

	private ICertificateProvider _certificateProvider;

	private ITokenProvider _tokenProvider;

	private Setup.Setup _setup;

	private IDeviceClaimsHandler _deviceClaimsHandler;

	/// <summary>
	/// Cached by RunDeviceClaimsUpdateAsync and held by reference; null until the first run, in
	/// which case a scheduled update substitutes an empty list.
	/// </summary>
	private List<OnDemandClaimContract> _onDemandClaims;

	/// <summary>
	/// Cached together with _onDemandClaims so that a scheduled update repeats the last inputs;
	/// also null until the first run.
	/// </summary>
	private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

	/// <summary>
	/// The source-IP override provider and connection timeout go only to the core client;
	/// everything else is kept for the workflows below.
	/// </summary>
	public ControllerApi(ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider, ICertificateProvider certificateProvider, ITokenProvider tokenProvider, Setup.Setup setup, IDeviceClaimsHandler deviceClaimsHandler, OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
	{
		_secureStorage = secureStorage;
		_systemInformationProvider = systemInformationProvider;
		_certificateProvider = certificateProvider;
		_tokenProvider = tokenProvider;
		_setup = setup;
		_deviceClaimsHandler = deviceClaimsHandler;
		_coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
	}

	public bool IsInitialized => _coreApi.IsInitialized;

	public event Func<ProfileSettingsContract, Task> OnForceProfileSettingsAsync;

	/// <summary>
	/// Clears both the core client and the device-claims handler, so later device claims start from
	/// the handler's empty state.
	/// </summary>
	public void CleanUp()
	{
		_coreApi.CleanUp();
		_deviceClaimsHandler.CleanUp();
	}

	public void ResetConnection()
	{
		_coreApi.ResetConnection();
	}

	public Task InitializeAsync(ControllerUrl controllerUrl, string caCertificate)
	{
		return _coreApi.InitializeAsync(controllerUrl, caCertificate);
	}

	/// <summary>
	/// Uses the provider's current CA certificate, so after a successful CA migration this picks up
	/// the new one that MigrateNextCaCertificateAsync stored.
	/// </summary>
	public Task ReinitializeAsync(ControllerUrl controllerUrl, int apiVersion)
	{
		return _coreApi.ReinitializeFetcherAsync(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
	}

	public Task<ProviderNameObject> FetchIdentityProviderByNameAsync(string name)
	{
		return _coreApi.GetIdentityProviderByNameAsync(name);
	}

	public Task<ProviderNameObject> FetchIdentityProviderByIdAsync(Guid id)
	{
		return _coreApi.GetIdentityProviderByIdAsync(id);
	}

	/// <summary>
	/// Stores the lists before starting, so a later StartScheduledDeviceClaimUpdateAsync reruns
	/// with the same claims and script checksums.
	/// </summary>
	public async Task RunDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync)
	{
		_onDemandClaims = onDemandClaims;
		_deviceScriptChecksums = deviceScriptChecksums;
		await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunctionAsync);
	}

	public async Task StartScheduledDeviceClaimUpdateAsync()
	{
		Log.Debug("Starting a scheduled device claim update");
		// The download callback reads _tokenProvider.ClaimsToken when it runs, so scripts are
		// fetched with whatever claims token is current at that moment.
		await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(_onDemandClaims ?? new List<OnDemandClaimContract>(), _deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(), (IEnumerable<string> scriptsToDownload) => _coreApi.DownloadScriptsAsync(_tokenProvider.ClaimsToken, scriptsToDownload));
	}

	/// <summary>
	/// Flow: look up an on-boarding cookie for this CA, provider and device, request a claims token
	/// with it, then hand the response to HandlePostAuthenticationAsync. The provider's token is
	/// discarded only after that step succeeds, so it is kept if post-authentication throws.
	/// </summary>
	public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
	{
		Log.Info("Retrieving claims token.");
		// May be null; then no cookie is looked up, and HandlePostAuthenticationAsync tries to
		// derive the key from the username in the new claims token instead.
		string onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, provider, _systemInformationProvider.DeviceInfo);
		string onBoardingCookie = null;
		if (onBoardingKey != null)
		{
			Log.Info("Fetching on-boarding cookie for '" + onBoardingKey + "' from secure storage.");
			onBoardingCookie = await _secureStorage.FetchOnBoardingCookieAsync(onBoardingKey).ConfigureAwait(false);
			if (string.IsNullOrEmpty(onBoardingCookie))
			{
				Log.Info("No on-boarding cookie found.");
				// An empty stored value is normalised to null so that the controller request
				// carries no cookie at all.
				onBoardingCookie = null;
			}
			else
			{
				Log.Info("On-boarding cookie available for '" + onBoardingKey + "'.");
			}
		}
		AuthenticationData authenticationData = await _coreApi.GetClaimsTokenAsync(provider, _systemInformationProvider.DeviceInfo, _tokenProvider.ClaimsToken, onBoardingCookie).ConfigureAwait(false);
		if (authenticationData == null)
		{
			throw new ErrorMessageException(DisplayMessages.InternalError);
		}
		PostAuthenticationResponse result = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);
		provider.DiscardToken();
		return result;
	}

	/// <summary>
	/// Succeeds only when the response holds at least one entitlement token. In that case it logs
	/// the details and stores the authorization data. Otherwise it may raise
	/// OnForceProfileSettingsAsync. In both cases a returned claims token replaces the current one.
	/// </summary>
	public async Task<AuthorizationData> UpdateEntitlementTokensAsync()
	{
		Log.Info("Retrieving entitlement tokens.");
		AuthorizationData authorizationData = await _coreApi.AuthorizeAsync(_tokenProvider.ClaimsToken, _deviceClaimsHandler.DeviceClaimsToken).ConfigureAwait(false);
		// Example: a null response, null Tokens, or an empty Tokens list all take the else branch,
		// and authorization data is not stored.
		if (authorizationData != null && authorizationData.Tokens is { Count: var count } && count > 0)
		{
			Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");
			// Used only for the log line; the sorted set removes duplicates and orders names. For
			// example, sites naming {"b","a"} and {"a"} are logged as "a, b".
			SortedSet<string> policyNames = new SortedSet<string>();
			foreach (SiteEntitlements siteEntitlement in authorizationData.SiteEntitlements)
			{
				// Null sites and sites with a zero TotalCount add no policy names.
				if (siteEntitlement == null)
				{
					Log.Info("Site info is null. Skipping.");
					continue;
				}
				if (siteEntitlement.TotalCount == 0)
				{
					Log.Info("Site info has no entitlements. Skipping.");
					continue;
				}
				Log.Info(siteEntitlement.ToEntitlementLogString());
				policyNames.UnionWith(siteEntitlement.Entitlements.SelectMany((Entitlement entitlement) => entitlement.PolicyNames)
					.Concat(siteEntitlement.BrokeredEntitlements.SelectMany((BrokeredEntitlementContract entitlement) => entitlement.PolicyNames))
					.ToHashSet());
			}
			Log.Info("Policies: " + string.Join(", ", policyNames));
			if (authorizationData.RingfenceRules is { Count: > 0 } rules)
			{
				Log.Info($"{rules.Count} Ringfence Rules are received.");
			}
			string proxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl;
			if (!string.IsNullOrEmpty(proxyAutoConfigUrl))
			{
				string negation = (authorizationData.ProxyAutoConfigPersist ? "" : "not");
				Log.Info($"Proxy Auto Config '{proxyAutoConfigUrl}' is received." + $" It will {negation} persist.");
			}
			string trustedNetworkCheckDnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
			if (!string.IsNullOrEmpty(trustedNetworkCheckDnsSuffix))
			{
				Log.Info("Trusted Network Check for DNS Suffix '" + trustedNetworkCheckDnsSuffix + "' is received.");
			}
			if (authorizationData.ClientSettings != null)
			{
				Log.Info($"Client settings received: {authorizationData.ClientSettings}");
			}
			if (authorizationData.ProfileSettings != null)
			{
				Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
			}
			if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
			{
				Log.Info("Custom help URL received: " + authorizationData.HelpUrl);
			}
			// Stored only on this success path; a failed authorization leaves the previous
			// authorization data in place.
			_tokenProvider.AuthorizationData = authorizationData;
		}
		else
		{
			ProfileSettingsContract profileSettings = authorizationData?.ProfileSettings;
			// The event is raised only when the settings are both ControlledByAdmin and Force; its
			// handlers are awaited before the method continues.
			if (profileSettings != null && profileSettings.ControlledByAdmin && profileSettings.Force)
			{
				Log.Info($"Received profile configuration with authorization failure, usually triggered by a Stop Policy: {authorizationData.ProfileSettings}");
				await AsyncEvent.InvokeAsync(this.OnForceProfileSettingsAsync, authorizationData.ProfileSettings).ConfigureAwait(false);
			}
		}
		// Runs for both branches, so even a response with no entitlements can replace the claims
		// token.
		if (authorizationData?.ClaimsToken != null)
		{
			_tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
		}
		return authorizationData;
	}

	public async Task<bool> UpdateVpnCertificateAsync()
	{
		Log.Info("Retrieving VPN certificate.");
		// A missing claims token or an empty distinguished name marks the claims token expired and
		// skips the certificate request.
		if (string.IsNullOrEmpty(_tokenProvider.ClaimsToken?.Info.DistinguishedName))
		{
			_tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
			return false;
		}
		if (!(await RetrieveVpnCertificateAsync().ConfigureAwait(false)))
		{
			Log.Warn("RetrieveVpnCertificate failed");
			return false;
		}
		return true;
	}

	private async Task<bool> RetrieveVpnCertificateAsync()
	{
		// The storage name combines the controller URL with the user's distinguished name, so each
		// controller and user pair gets its own stored certificate.
		string certificateStorageName = ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, _tokenProvider.ClaimsToken?.Info.DistinguishedName);
		return await _certificateProvider.RetrieveVpnCertificateAsync(this, _secureStorage, certificateStorageName).ConfigureAwait(false);
	}

	private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(AuthenticationData authenticationData, string onBoardingKey)
	{
		// A null key from the caller (no key could be derived from the provider) falls back to a
		// key built from the username in the new claims token.
		if (onBoardingKey == null)
		{
			onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, authenticationData.ClaimsToken?.Info.Username, _systemInformationProvider.DeviceInfo);
		}
		PostAuthenticationResponse result = new PostAuthenticationResponse();
		// A new cookie is stored only when both the cookie and a key exist; otherwise it is
		// dropped.
		if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
		{
			Log.Info("A new on-boarding cookie received, storing");
			await _secureStorage.StoreOnBoardingCookieAsync(onBoardingKey, authenticationData.OnBoardingCookie).ConfigureAwait(false);
		}
		if (authenticationData.PasswordWarning != null)
		{
			Log.Info("Password expiration warning received.");
			result.PasswordWarning = authenticationData.PasswordWarning;
		}
		Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken?.Info}]," + $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," + $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");
		// Authentication data is stored before the device-claims update starts, so it is already
		// in place while that update runs.
		_tokenProvider.AuthenticationData = authenticationData;
		// The download callback captures the claims token from this authentication response, not
		// the token provider's current value.
		await RunDeviceClaimsUpdateAsync(authenticationData.OnDemandClaims ?? new List<OnDemandClaimContract>(), authenticationData.DeviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(), (IEnumerable<string> scriptsToDownload) => _coreApi.DownloadScriptsAsync(authenticationData.ClaimsToken, scriptsToDownload));
		return result;
	}

	/// <summary>
	/// On an invalid-CA certificate error, migrates to the next CA and retries once; a failure on
	/// the retry propagates to the caller.
	/// </summary>
	public async Task<ClaimsToken> RefreshClaimsTokenAsync()
	{
		try
		{
			return await _coreApi.RefreshClaimsTokenAsync(_tokenProvider.ClaimsToken).ConfigureAwait(false);
		}
		catch (CertificateInvalidException ex)
		{
			// Rethrows the original exception when the error is not about the CA or no migration
			// took place.
			if (!ex.InvalidCa || !await MigrateNextCaCertificateAsync().ConfigureAwait(false))
			{
				throw;
			}
			return await _coreApi.RefreshClaimsTokenAsync(_tokenProvider.ClaimsToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Order matters. The core client is reinitialised with the next CA first. The profile
	/// fingerprint and storage prefix migrations then read the previous CA from the provider, so
	/// the provider's CA is replaced only at the end. It returns true only when every step ran.
	/// </summary>
	public async Task<bool> MigrateNextCaCertificateAsync()
	{
		ControllerUrl controllerUrl = _coreApi.ControllerUrl;
		string host = controllerUrl?.Url?.Host;
		if (controllerUrl == null || host == null)
		{
			Log.Info("Cannot migrate next CA certificate: controller URL or host is null.");
			return false;
		}
		Log.Info("SSL certificate of controller '" + host + "' was not accepted. Trying the next CA certificate stored in the system.");
		string nextCaCertificate = await _secureStorage.FetchNextCaCertificateAsync(host).ConfigureAwait(false);
		if (string.IsNullOrEmpty(nextCaCertificate))
		{
			// With no next CA on hand, forced certificate updates are turned off and the caller
			// gets false.
			_certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
			Log.Info("No next CA certificate found.");
			return false;
		}
		await _coreApi.InitializeAsync(controllerUrl, nextCaCertificate).ConfigureAwait(false);
		Log.Info("Next CA certificate is in use. Migrating storage.");
		await MigrateProfilesCaFingerprintsAsync(nextCaCertificate).ConfigureAwait(false);
		// At this point the core client already uses the next CA, but storage prefixes are not
		// migrated and the provider keeps no CA.
		if (_certificateProvider.CaCertificate == null)
		{
			Log.Info("No CA certificate from provider.");
			return false;
		}
		string onBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
		string nextOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
		await _secureStorage.MigrateNextCaCertificateAsync(host, onBoardingPrefix, nextOnBoardingPrefix).ConfigureAwait(false);
		_certificateProvider.CaCertificate = nextCaCertificate;
		// Marks the VPN certificate for a forced update so that it is fetched again under the new
		// CA.
		_certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
		return true;
	}

	/// <summary>
	/// Connection and HTTP failures are logged and reported as (false, null), as is a null seed;
	/// any other exception propagates. A password is sent only when the provider is a
	/// CredentialProvider.
	/// </summary>
	public async Task<(bool Succeed, IOtpSeed Seed)> InitializeOtpSeedAsync(IdentityProvider identityProvider, Guid providerId)
	{
		Log.Info($"Initializing OTP seed for {providerId}");
		IOtpSeed seed = null;
		try
		{
			seed = await _coreApi.InitializeOtpSeedAsync(_tokenProvider.ClaimsToken, providerId, (identityProvider as CredentialProvider)?.Credentials?.Password).ConfigureAwait(false);
			if (seed != null)
			{
				return (Succeed: true, Seed: seed);
			}
		}
		catch (IOException ex)
		{
			Log.Error("Connection to controller during OTP seed initialization has failed. Reason: " + ex.Message);
		}
		catch (HttpException ex)
		{
			Log.Error("Request to controller during OTP initialization has been rejected." + $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
		}
		return (Succeed: false, Seed: seed);
	}

	/// <summary>
	/// Unlike InitializeOtpSeedAsync, failures throw. Connection errors surface their own message,
	/// HTTP errors become the generic internal-error message, and an invalid CA triggers one
	/// migrate-and-retry.
	/// </summary>
	public async Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider)
	{
		Log.Info("Initializing on-boarding OTP seed.");
		try
		{
			return await _coreApi.InitializeOnBoardingOtpSeedAsync(provider, _systemInformationProvider.DeviceInfo);
		}
		catch (CertificateInvalidException ex)
		{
			if (!ex.InvalidCa || !await MigrateNextCaCertificateAsync().ConfigureAwait(false))
			{
				throw;
			}
			return await _coreApi.InitializeOnBoardingOtpSeedAsync(provider, _systemInformationProvider.DeviceInfo).ConfigureAwait(false);
		}
		catch (IOException ex)
		{
			Log.Error("Connection to controller during on-boarding OTP seed initialization has failed. Reason: " + ex.Message);
			throw new ErrorMessageException(ex.Message);
		}
		catch (HttpException ex)
		{
			Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " + $"Reason: (HTTP {ex.StatusCode}) {ex.Message}");
			throw new ErrorMessageException(DisplayMessages.InternalError);
		}
	}

	public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled)
	{
		Log.Info("Sending on-boarding OTP to controller.");
		try
		{
			// For a push OTP whose SendPassword is not false, the credential password is sent in
			// place of the OTP the user typed.
			if (seed is PushOtp { SendPassword: not false } && identityProvider is CredentialProvider { Credentials: var credentials })
			{
				otp = credentials?.Password;
			}
			string onBoardingRadiusState = RadiusChallenge.OnBoardingState(seed);
			AuthenticationData authenticationData;
			try
			{
				// A seed without a timeout sends 0.
				authenticationData = await _coreApi.OnBoardWithOtpAsync(identityProvider, _tokenProvider.ClaimsToken, _systemInformationProvider.DeviceInfo, otp, onBoardingRadiusState, (seed as OtpSeedWithTimeout)?.Timeout ?? 0).ConfigureAwait(false);
			}
			catch (CertificateInvalidException ex)
			{
				if (!ex.InvalidCa || !await MigrateNextCaCertificateAsync().ConfigureAwait(false))
				{
					throw;
				}
				authenticationData = await _coreApi.OnBoardWithOtpAsync(identityProvider, _tokenProvider.ClaimsToken, _systemInformationProvider.DeviceInfo, otp, onBoardingRadiusState, (seed as OtpSeedWithTimeout)?.Timeout ?? 0).ConfigureAwait(false);
			}
			// Computed after the request, so after a CA migration the key uses the new CA
			// certificate.
			string onBoardingCookieKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, identityProvider, _systemInformationProvider.DeviceInfo);
			// On cancel, the on-boarding cookie is still saved and null is returned without
			// post-authentication. This applies only when a key exists; with no key, processing
			// continues as if not canceled.
			if (isCanceled() && onBoardingCookieKey != null)
			{
				Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the authentication response but storing the on-boarding cookie.");
				await _secureStorage.StoreOnBoardingCookieAsync(onBoardingCookieKey, authenticationData?.OnBoardingCookie).ConfigureAwait(false);
				return null;
			}
			if (authenticationData == null)
			{
				throw new ErrorMessageException(DisplayMessages.InternalError);
			}
			Log.Info("Successfully on-boarded with OTP.");
			PostAuthenticationResponse result = await HandlePostAuthenticationAsync(authenticationData, onBoardingCookieKey);
			identityProvider.DiscardToken();
			return result;
		}
		catch (HttpException ex) when (!(ex is HttpPreconditionFailedException))
		{
			string errorMessage = null;
			if (ex.StatusCode == (int)HttpStatusCode.Unauthorized)
			{
				AuthenticationErrorContract authenticationError = Serializer.ToObject<AuthenticationErrorContract>(ex.Body);
				// A 401 body whose FailureType is "Login" means the initial sign-in expired. The
				// provider token is discarded so that the caller must log in again.
				if (authenticationError?.FailureType == "Login")
				{
					Log.Info("On-boarding OTP authentication has failed because the initial authentication has expired.");
					identityProvider.DiscardToken();
					throw new OnBoardingLoginException();
				}
				errorMessage = authenticationError?.Message;
			}
			// A radius challenge answered with 401 or 500 asks the caller to restart the
			// challenge. errorMessage holds the controller's message only for 401.
			if (seed is RadiusChallenge && ex.StatusCode is (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.InternalServerError)
			{
				throw new RadiusReinitializeException(ex, errorMessage);
			}
			Log.Warn("Request to controller during on-boarding OTP authentication has been rejected." + $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
			// Invalid-input status codes become the OTP-specific message, with the controller's
			// 401 text attached; other HTTP errors are rethrown as they are.
			if (HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode))
			{
				throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, showInvalidOtp: true), errorMessage);
			}
			throw;
		}
	}

	/// <summary>
	/// Requires an initialised core client. On success it replaces the claims token, unless the
	/// user canceled meanwhile. All handled failures are rethrown as ErrorMessageException.
	/// </summary>
	public async Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
	{
		Log.Info($"Sending OTP pin to controller. {info}");
		if (!IsInitialized)
		{
			throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
		}
		// When the password must be sent, a CredentialProvider supplies its password; any other
		// provider sends the literal "push".
		if (info.SendPassword)
		{
			if (identityProvider is CredentialProvider credentialProvider)
			{
				info.Otp = credentialProvider.Credentials?.Password;
			}
			else
			{
				info.Otp = "push";
			}
		}
		try
		{
			ClaimsToken claimsToken = await _coreApi.GetOtpAuthenticationClaimsTokenAsync(_tokenProvider.ClaimsToken, info).ConfigureAwait(false);
			// A canceled request discards the new token, even when it is null, so no exception is
			// thrown in that case.
			if (isCanceled())
			{
				Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix + " but the OTP was canceled by user, so discarding it.");
			}
			else if (claimsToken != null)
			{
				Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix + ".");
				_tokenProvider.ClaimsToken = claimsToken;
			}
			else
			{
				throw new ErrorMessageException(DisplayMessages.InternalError);
			}
		}
		catch (IOException ex)
		{
			Log.Error("Connection to controller during OTP authentication has failed. Reason: " + ex.Message);
			throw new ErrorMessageException(ex.Message);
		}
		catch (HttpException ex)
		{
			string errorMessage = null;
			if (ex.StatusCode == (int)HttpStatusCode.Unauthorized)
			{
				errorMessage = Serializer.ToObject<RestErrorContract>(ex.Body)?.Message;
			}
			// A non-null State marks a radius challenge; a 401 or 500 response then asks the
			// caller to restart the challenge.
			if (info.State != null && ex.StatusCode is (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.InternalServerError)
			{
				throw new RadiusReinitializeException(ex, errorMessage);
			}
			Log.Error($"Request to controller during OTP authentication has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
			// Only invalid-input status codes make the OTP message say the code was invalid; push
			// and FIDO2 flags choose the message wording.
			bool showInvalidOtp = HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode);
			throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, showInvalidOtp), errorMessage);
		}
		catch (InvalidClaimsTokenException ex)
		{
			Log.Warn("Claims token update failed: " + ex.Message);
			throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
		}
	}

	/// <summary>
	/// Reports failures in the tuple instead of throwing; Error is null only when a new claims
	/// token was stored.
	/// </summary>
	public async Task<(bool Succeed, ErrorMessage Error)> ValidateEnterPasswordAsync(EnterPasswordInfo info)
	{
		Log.Info($"Sending Password to controller. {info}]");
		ErrorMessage error = null;
		if (!IsInitialized)
		{
			error = new ErrorMessage(DisplayMessages.ControllerConnectionError);
			return (Succeed: false, Error: error);
		}
		try
		{
			ClaimsToken claimsToken = await _coreApi.GetEnterPasswordClaimsTokenAsync(_tokenProvider.ClaimsToken, info).ConfigureAwait(false);
			if (claimsToken != null)
			{
				Log.Info("Successfully got a new claims token with Password for " + info.RemedyProperties?.ClaimSuffix + ".");
				_tokenProvider.ClaimsToken = claimsToken;
				return (Succeed: true, Error: error);
			}
			error = new ErrorMessage(DisplayMessages.InternalError);
		}
		catch (HttpException ex)
		{
			Log.Error("Request to controller during Password authentication has been rejected. " + $"Reason: (HTTP {ex.StatusCode}) {ex.Message}");
			string title = DisplayMessages.InternalError;
			// For invalid-input codes the title follows the credential that was sent: a SAML token
			// is checked first, then signed certificate data, and otherwise a password. Any other
			// status keeps the internal-error title.
			if (HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode))
			{
				if (!string.IsNullOrEmpty(info.SamlToken))
				{
					title = DisplayMessages.SamlFailed;
				}
				else if (info.SignedData != null)
				{
					title = DisplayMessages.CertificateFailed;
				}
				else
				{
					title = DisplayMessages.InvalidPassword;
				}
			}
			error = new ErrorMessage(title);
		}
		catch (IOException ex)
		{
			Log.Error("Connection to controller during Password authentication has failed. Reason: " + ex.Message);
			error = new ErrorMessage(ex.Message);
		}
		catch (InvalidClaimsTokenException ex)
		{
			Log.Warn("Claims token update failed: " + ex.Message);
			error = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
		}
		return (Succeed: false, Error: error);
	}

	/// <summary>
	/// The zip at zipPath is deleted in the finally block whether the upload succeeds or throws.
	/// </summary>
	public async Task UploadLogsAsync(string id, string hostname, string zipPath)
	{
		try
		{
			await _coreApi.UploadLogsAsync(_tokenProvider.ClaimsToken, zipPath, id, hostname).ConfigureAwait(false);
		}
		finally
		{
			File.Delete(zipPath);
		}
	}

	/// <summary>
	/// Does nothing when either CA is missing; it must run while the provider still holds the
	/// previous CA, because that is the source of the old fingerprint.
	/// </summary>
	private async Task MigrateProfilesCaFingerprintsAsync(string nextCaCertificate)
	{
		string nextCaFingerprint = nextCaCertificate?.GetSha256ThumbprintLower();
		string previousCaFingerprint = _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();
		if (nextCaFingerprint == null || previousCaFingerprint == null)
		{
			return;
		}
		await _setup.MigrateProfilesCaFingerprintsAsync(previousCaFingerprint, nextCaFingerprint).ConfigureAwait(false);
	}

	/// <summary>
	/// Signs with the current claims token; this is the fetcher callback the certificate provider
	/// can use.
	/// </summary>
	public Task<string> SignVpnCertificateAsync(string rsaPublicKey)
	{
		return _coreApi.SignVpnCertificateAsync(_tokenProvider.ClaimsToken, rsaPublicKey);
	}

	public Task<string> GetCaCertificateAsync(ControllerUrl controllerUrl)
	{
		return _coreApi.GetCaCertificateAsync(controllerUrl);
	}

	/// <summary>
	/// Asks the controller for its next CA certificate using the current claims token.
	/// </summary>
	public Task<string> GetNextCaCertificateAsync()
	{
		return _coreApi.GetNextCaCertificateAsync(_tokenProvider.ClaimsToken);
	}

	/// <summary>
	/// Logs out the session identified by the current claims token; the token provider itself is
	/// left as it is.
	/// </summary>
	public Task LogOutAsync()
	{
		return _coreApi.LogOutAsync(_tokenProvider.ClaimsToken);
	}
}
