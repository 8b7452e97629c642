/*
 * Wraps an injected REST fetcher to talk to a controller service. Each request method builds a
 * path prefixed with its verb ("GET:" or "POST:"), usually adds a bearer header carrying the
 * claims token, sends it through RequestAsync and maps the reply into client types. Authentication
 * replies go through RequestAuthenticationResponseAsync, which strips device-script instructions
 * unless a signed list of DNS names covers the controller hostname given at construction. The
 * signed list is checked against an embedded key first and then against test keys. The only
 * mutable state is a flag set when the controller rejects the POST form of OTP seed
 * initialization; after that, later calls use the GET form directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using Shared.Http.Exceptions;
using Shared.Extensions;
using Shared.Debug;
using Shared.Cryptography;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Sends each controller call through the fetcher it is given and translates the results into
    /// client types, disposing that fetcher in Dispose.
    /// </summary>
    public class ControllerFetcher : IControllerFetcher
    {
        /// <summary>
        /// Does the transport work; connect, reset and dispose calls are forwarded to it unchanged.
        /// </summary>
        private readonly IRestFetcher _fetcher;
        /// <summary>
        /// Controller hostname, compared as plain text and as a SHA-256 hash against the entries of
        /// verified DNS names tokens.
        /// </summary>
        private readonly string _hostname;

        /// <summary>
        /// Route paths; callers prepend "GET:" or "POST:" so the fetcher can tell the verb from the
        /// location string.
        /// </summary>
        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        /// <summary>
        /// The {0} placeholder is filled with the provider id by OldInitializeOtpSeedAsync through
        /// string.Format.
        /// </summary>
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";
        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";

        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";
        private const string UriProviderNames = "/identity-providers/";
        private const string UriProviderNamesId = "/identity-providers/by-id/";
        private const string UriDeviceScriptsDownload = "/device-scripts/download";
        /// <summary>
        /// UploadLogsAsync fills {0} with the log id and {1} with the controller hostname through
        /// string.Format.
        /// </summary>
        private const string UriUploadLogs = "/logs/{0}?hostname={1}";
        private const string UriLogout = "/authentication/logout/";

        /// <summary>
        /// PEM public key tried first when verifying verified DNS names JWTs; only a
        /// CryptographicException with it leads to trying the test keys.
        /// </summary>
        private const string VerifiedDnsNamesPublicKey = "-----BEGIN PUBLIC KEY-----\nMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\nny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\nsAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\nj6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\nLGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\nZ/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\nh+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\nd/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\nh/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\nMrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\nF4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n-----END PUBLIC KEY-----";

        /// <summary>
        /// Set once the controller answers the POST OTP initialization with not-allowed; nothing in
        /// this class clears it, so it lasts for the life of the instance.
        /// </summary>
        private bool _oldController = false;

        /// <summary>
        /// Stores both arguments as given; the fetcher is disposed by this instance's Dispose.
        /// </summary>
        public ControllerFetcher(IRestFetcher fetcher, string hostname)
        {
            _fetcher = fetcher;
            _hostname = hostname;
        }

        public Task ConnectAsync()
        {
            return _fetcher.ConnectAsync();
        }

        public void Dispose()
        {
            _fetcher.Dispose();
        }

        /// <summary>
        /// A null claims token becomes an empty ClaimsToken string rather than a missing header.
        /// The device claims token is added as the untrusted field only when one is supplied. The
        /// contract is then turned into a bearer value by CreateAuthorizationBearer.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken = null)
        {

            AuthTokenContract claimsTokenContract;
            if (deviceClaimsToken is not null)
            {
                claimsTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken?.Token ?? "",
                    UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
                };
            }
            else
            {
                claimsTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken?.Token ?? ""
                };
            }
            var authorizationHeader = new AuthorizationHeader
            {
                Authorization = CreateAuthorizationBearer(claimsTokenContract)
            };
            // Logs only the header length, so token contents stay out of the log.
            Log.Debug($"AuthorizationHeader size={authorizationHeader.Authorization.Length}");

            return authorizationHeader;
        }

        /// <summary>
        /// The bearer value is "Bearer " followed by the Base64 of the contract's UTF-8 JSON, so
        /// the controller must Base64-decode and parse JSON to read the tokens.
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
        {
            var serializeObject = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
            return $"Bearer {Convert.ToBase64String(serializeObject)}";
        }

        /// <summary>
        /// Every typed request goes through here, except the log upload. A not-acceptable HTTP
        /// reply becomes ControllerApiVersionIncompatibleException, carrying the parsed error body
        /// and the original exception. All other exceptions propagate unchanged, and extraTimeout
        /// is passed straight to the fetcher.
        /// </summary>
        private async Task<TOut> RequestAsync<TOut, TIn>(string location, TIn data, AuthorizationHeader header = null, int extraTimeout = default) where TOut : new()
        {
            try
            {
                return await _fetcher.FetchAsync<TOut, TIn>(location, data, header, extraTimeout)
                    .ConfigureAwait(false);
            }
            catch (HttpNotAcceptableException e)
            {
                // Parsing the body lets callers see the controller's own error details about the
                // version mismatch.
                var notAcceptableError = NotAcceptableRestErrorContract.FromBody(e.Body);
                throw new ControllerApiVersionIncompatibleException(e.Message, e, notAcceptableError);
            }
        }

        public void ResetConnection() => _fetcher.ResetConnection();

        /// <summary>
        /// Returns the parsed contract and whether a test key verified it. When no key verifies the
        /// token, or its format is bad, the result is (null, false), which tells the caller to skip
        /// the token.
        /// </summary>
        private static (VerifiedDnsNamesContract verifiedDnsNames, bool? isTestKey) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
        {
            try
            {
                try
                {
                    var verifiedDnesNames = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, VerifiedDnsNamesPublicKey);
                    return (verifiedDnesNames, false);
                }
                catch (CryptographicException e)
                {
                    // Reached only when the production key fails cryptographically; a format error
                    // skips this and goes to the outer handler.
                    Log.Warn($"Failed to verify Verified DNS Names JWT. {e.Message}. Will try with the test keys.");
                    foreach (string key in LicensePublicKeys.LicenseTestPublicKeys)
                    {
                        try
                        {
                            var verifiedDnesNames = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, key);
                            // The first test key that verifies wins, and the result is flagged so
                            // the caller can apply the shorter lifetime rule.
                            return (verifiedDnesNames, true);
                        }
                        catch (CryptographicException)
                        {
                            // ignore
                        }
                    }
                    // The earlier production-key message is logged, since the individual test-key
                    // failures were discarded.
                    Log.Warn($"Failed to verify Verified DNS Names JWT with the test keys as well. {e.Message}. Ignoring it.");
                }
            }
            catch (FormatException e)
            {
                // A FormatException from either the production key or a test key attempt ends up
                // here, because the inner handlers catch only CryptographicException.
                Log.Warn($"Format error on Verified DNS Names JWT. {e.Message}. Ignoring it.");
            }
            return (null, false);
        }

        /// <summary>
        /// Walks the JWTs in order and returns true at the first one that verifies, has not
        /// expired, meets the test-key lifetime limit and lists the hostname or its hash. An empty
        /// list returns false.
        /// </summary>
        private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
        {
            // Hashed once before the loop so each token's Hashes entries can be compared without
            // recomputing.
            var control_hash = Crypto.ComputeSha256Hash(_hostname);
            Log.Debug($"Validating Verified DNS Names JWTs for Controller Hostname. Hostname: {_hostname}, Hash: {control_hash}");
            foreach (string verifiedDnsNamesJwt in verifiedDnsNamesJwts)
            {
                var (verifiedDnsNames, isTestKey) = VerifyAndParseVerifiedDnsNamesJwt(verifiedDnsNamesJwt);
                if (verifiedDnsNames == null)
                {
                    continue;
                }

                Log.Debug($"Successfully verified Verified DNS Names JWT. Expiration: {verifiedDnsNames.Expiration}, " +
                    $"Names: {verifiedDnsNames.Names.ToArrayString()}, Hashes: {verifiedDnsNames.Hashes.ToArrayString()}");
                // Expiration is compared with UtcNow, so it must be a UTC time for this check to
                // hold.
                if (verifiedDnsNames.Expiration < DateTime.UtcNow)
                {
                    Log.Warn($"Verified DNS Names JWT is expired. Ignoring it.");
                    continue;
                }
                // Test-key tokens are accepted only when they expire within 7 days. A token
                // expiring in 3 days passes; one expiring in 10 days is skipped. The comparison
                // uses == true because isTestKey is a nullable bool.
                if (isTestKey == true && (verifiedDnsNames.Expiration - DateTime.UtcNow).TotalDays > 7)
                {
                    Log.Warn("Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                    continue;
                }

                // Contains uses default string equality, so the hostname must match an entry
                // exactly, including case.
                if (verifiedDnsNames.Names != null && verifiedDnsNames.Names.Contains(_hostname))
                {
                    return true;
                }

                // Lets a token name the controller by its hash instead of in plain text.
                if (verifiedDnsNames.Hashes != null && verifiedDnsNames.Hashes.Contains(control_hash))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Posts the contract and turns a null reply into ErrorMessageException with the
        /// internal-error display message. It then parses the claims token and applies the script
        /// gate before building AuthenticationData from the reply fields.
        /// </summary>
        private async Task<AuthenticationData> RequestAuthenticationResponseAsync<TContract>(TContract authenticationContract, AuthorizationHeader authorizationHeader, string location, int extraTimeout = default)
        {
            var authenticationResponse = await RequestAsync<AuthenticationResponseContract, TContract>("POST:" + location, authenticationContract, authorizationHeader, extraTimeout)
                .ConfigureAwait(false);
            if (authenticationResponse is null)
            {
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            var claimsToken = TokenParser.ParseClaimsToken(authenticationResponse.ClaimsToken);
            var onDemandClaims = authenticationResponse.OnDemandClaims;
            var deviceScriptChecksums = authenticationResponse.DeviceScriptChecksums;
            // The gate applies only when script checksums arrive. Without a verified hostname
            // match, both the checksum list and the "runScript" on-demand claims are dropped, so
            // no script instruction reaches the caller.
            if (deviceScriptChecksums.Count > 0)
            {
                // No JWTs at all counts as unverified, without trying any key.
                if (authenticationResponse.VerifiedDnsNamesJwts.Count == 0)
                {
                    Log.Warn($"Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");
                    // Only claims whose Command is exactly "runScript" are removed; all other
                    // on-demand claims are kept.
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
                else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(authenticationResponse.VerifiedDnsNamesJwts))
                {
                    Log.Warn($"Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");
                    onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                    deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                }
            }
            // The possibly filtered claims and checksums replace the reply's own; all other fields
            // pass through unchanged.
            var authenticationData = new AuthenticationData(
                claimsToken,
                onDemandClaims,
                deviceScriptChecksums,
                authenticationResponse.OnBoardingCookie,
                authenticationResponse.DnsServers,
                authenticationResponse.DnsSearchDomains,
                authenticationResponse.BlockLocalDnsRequests,
                authenticationResponse.EnforceWindowsNetworkProfileAsDomain,
                authenticationResponse.PasswordWarning,
                authenticationResponse.InactivityTimeoutMinutes,
                authenticationResponse.NetworkInactivityTimeoutEnabled);
            return authenticationData;
        }

        /// <summary>
        /// Tries the POST form with the user password first. A not-allowed reply sets the flag and
        /// retries with the GET form, which sends no password. A null POST reply yields a null
        /// seed.
        /// </summary>
        public async Task<IOtpSeed> InitializeOtpSeedAsync(ClaimsToken claimsToken, Guid providerId, string password)
        {
            if (_oldController)
            {
                return await OldInitializeOtpSeedAsync(claimsToken, providerId);
            }

            Log.Trace("[InitializeOtpSeed]");
            var header = CreateAuthorizationHeader(claimsToken);
            try
            {
                var response = await RequestAsync<OtpInitializationResponseContract, object>(
                    "POST:" + UriInitializeOtpSeedPost,
                    new OtpInitializeRequestContract
                    {
                        UserPassword = password,
                        ProviderId = providerId.ToString()
                    },
                    header)
                    .ConfigureAwait(false);
                return response?.ToSeed();
            }
            catch (HttpNotAllowedException)
            {
                // Recorded so later calls skip the POST attempt and go straight to GET.
                _oldController = true;
                Log.Info($"OTP initialization with POST is not supported on this controller. Will try GET.");
                // We need to be backwards compatible with old controllers here
                return await OldInitializeOtpSeedAsync(claimsToken, providerId).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// GET fallback: the provider id goes into the query string and the password is not sent.
        /// </summary>
        private async Task<IOtpSeed> OldInitializeOtpSeedAsync(ClaimsToken claimsToken, Guid providerId)
        {
            Log.Trace("[InitializeOtpSeed]");
            var header = CreateAuthorizationHeader(claimsToken);
            return (await RequestAsync<OtpInitializationResponseContract, object>(
                "GET:" + string.Format(UriInitializeOtpSeedGet, providerId),
                null,
                header)
                .ConfigureAwait(false)).ToSeed();
        }

        /// <summary>
        /// Sends the provider's authentication contract with the on-boarding cookie attached. A
        /// bearer header is added only when an existing claims token is supplied, and the reply
        /// passes through the script gate.
        /// </summary>
        public async Task<AuthenticationData> GetClaimsTokenAsync(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            Log.Debug($"Credentials '{provider}'");
            var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
            authenticationContract.OnBoardingCookie = onBoardingCookie;
            AuthorizationHeader header = null;
            if (claimsToken != null)
            {
                header = CreateAuthorizationHeader(claimsToken);
            }
            var authenticationData = await RequestAuthenticationResponseAsync(
                authenticationContract,
                header,
                UriAuthentication)
                .ConfigureAwait(false);

            return authenticationData;
        }

        /// <summary>
        /// Sends the current token as the header, with no body, and parses the returned claims
        /// token; a null reply passes null to the parser.
        /// </summary>
        public async Task<ClaimsToken> RefreshClaimsTokenAsync(ClaimsToken claimsToken)
        {
            Log.Debug("Refreshing ClaimsToken");
            var header = CreateAuthorizationHeader(claimsToken);
            var authenticationResponse = await RequestAsync<AuthenticationResponseContract, AuthTokenContract>("GET:" + UriAuthenticationRefresh, null, header)
                .ConfigureAwait(false);
            var refreshedClaimsToken = TokenParser.ParseClaimsToken(authenticationResponse?.ClaimsToken);
            return refreshedClaimsToken;
        }

        /// <summary>
        /// The device claims token travels in the header's untrusted field, and 5 is passed as the
        /// extra timeout. An ArgumentNullException is logged with the device claims token and
        /// rethrown.
        /// </summary>
        public async Task<AuthorizationData> AuthorizeAsync(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
        {
            const int timeoutRestRequestExtraSeconds = 5;
            try
            {
                var header = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
                var authorizationResponse = await RequestAsync<AuthorizationResponseContract, AuthTokenContract>("GET:" + UriAuthorization, null, header, timeoutRestRequestExtraSeconds)
                    .ConfigureAwait(false);
                return TokenParser.ParseAuthorizationData(authorizationResponse);
            }
            catch (ArgumentNullException)
            {
                // Hitting this bug in .NET https://github.com/dotnet/corefx/issues/25953
                Log.Error($"System.Text.Json claims there is a null key. " + deviceClaimsToken);
                // A bare throw keeps the original stack trace for callers.
                throw;
            }
        }

        /// <summary>
        /// Unauthenticated POST that builds the login contract from the provider and device info
        /// and converts the reply into an OTP seed.
        /// </summary>
        public async Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");
            var loginContract = provider.CreateAuthenticationContract(deviceInfo);
            return (await RequestAsync<OtpInitializationResponseContract, LoginContract>(
                "POST:" + UriInitializeOnBoardingOtpSeed,
                loginContract)
                .ConfigureAwait(false)).ToSeed();
        }

        /// <summary>
        /// Attaches the OTP and its RADIUS state to the login contract. A header is added only when
        /// a claims token exists, and extraTimeout is forwarded to the request.
        /// </summary>
        public async Task<AuthenticationData> OnBoardWithOtpAsync(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");
            var loginContract = provider.CreateAuthenticationContract(deviceInfo);
            loginContract.Otp = new OnBoardingOtp { Otp = otp, State = onBoardingRadiusState };
            AuthorizationHeader header = null;
            if (claimsToken != null)
            {
                header = CreateAuthorizationHeader(claimsToken);
            }
            var authenticationData = await RequestAuthenticationResponseAsync(
                loginContract,
                header,
                UriOnBoardingOtpAuthentication,
                extraTimeout)
                .ConfigureAwait(false);

            return authenticationData;
        }

        /// <summary>
        /// Uses the RADIUS contract, which carries State, whenever info.State is non-null, and the
        /// plain OTP contract otherwise. Only the claims token from the authentication data is
        /// returned.
        /// </summary>
        public async Task<ClaimsToken> GetOtpAuthenticationClaimsTokenAsync(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"'{info}'");

            var header = CreateAuthorizationHeader(claimsToken);
            var loginContract = info.State != null ?
                new RadiusOtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                    State = info.State
                } : new OtpContract
                {
                    ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = info.RemedyProperties.ProviderId,
                };

            var authenticationData = await RequestAuthenticationResponseAsync(
                loginContract,
                header,
                UriOtpAuthentication,
                info.Timeout)
                .ConfigureAwait(false);

            return authenticationData.ClaimsToken;
        }

        /// <summary>
        /// Sends whichever of the SAML response, ID token, signed data and password the info
        /// carries. Null RemedyProperties gives null suffix and provider id, and only the resulting
        /// claims token is returned.
        /// </summary>
        public async Task<ClaimsToken> GetEnterPasswordClaimsTokenAsync(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            Log.Debug($"'{info}'");

            var header = CreateAuthorizationHeader(claimsToken);
            var loginContract = new EnterPasswordContract
            {
                ClaimSuffix = info.RemedyProperties?.ClaimSuffix,
                SamlResponse = info.SamlToken,
                IdToken = info.IdToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = info.RemedyProperties?.ProviderId == Guid.Empty ? null : info.RemedyProperties?.ProviderId.ToString(),
            };

            var authenticationData = await RequestAuthenticationResponseAsync(loginContract, header, UriEnterPassword)
                .ConfigureAwait(false);

            return authenticationData.ClaimsToken;
        }

        /// <summary>
        /// Posts the public key with the claims header and returns the signed certificate text, or
        /// null when there is no reply.
        /// </summary>
        public async Task<string> SignVpnCertificateAsync(ClaimsToken claimsToken, string publicKey)
        {
            var header = CreateAuthorizationHeader(claimsToken);
            var requestContract = new PublicKeyContract
            {
                PublicKey = publicKey
            };

            var certificateResponse = await RequestAsync<CertificateContract, PublicKeyContract>("POST:" + UriSignCertificate, requestContract, header)
                .ConfigureAwait(false);
            return certificateResponse?.Certificate;
        }

        /// <summary>
        /// Sent without any authorization header; returns null when the reply is null.
        /// </summary>
        public async Task<string> GetCaCertificateAsync()
        {
            Log.Debug("Retrieve CaCertificate");
            var certificateResponse = await RequestAsync<CertificateContract, object>("GET:" + UriCaCertificate, null)
                .ConfigureAwait(false);
            return certificateResponse?.Certificate;
        }

        /// <summary>
        /// Same certificate contract as the current CA request, but this one needs the claims
        /// header.
        /// </summary>
        public async Task<string> GetNextCaCertificateAsync(ClaimsToken claimsToken)
        {
            Log.Debug("Retrieve next CaCertificate");
            var header = CreateAuthorizationHeader(claimsToken);
            var certificateResponse = await RequestAsync<CertificateContract, object>("GET:" + UriNextCaCertificate, null, header)
                .ConfigureAwait(false);
            return certificateResponse?.Certificate;
        }

        /// <summary>
        /// The name is escaped into the path, so "my idp" is sent as "my%20idp". A 404 means no
        /// such provider and returns null.
        /// </summary>
        public async Task<ProviderNameObject> GetProviderByNameAsync(string name)
        {
            try
            {
                return await RequestAsync<ProviderNameObject, object>($"GET:{UriProviderNames}{Uri.EscapeDataString(name)}", null)
                .ConfigureAwait(false);
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Both a 404 and an IOException return null, so a transport failure looks the same as an
        /// unknown id to the caller.
        /// </summary>
        public async Task<ProviderNameObject> GetProviderByIdAsync(Guid id)
        {
            try
            {
                return await RequestAsync<ProviderNameObject, object>($"GET:{UriProviderNamesId}{Uri.EscapeDataString(id.ToString())}", null)
                .ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpNotFoundException || e is IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Each name is URL-encoded and repeated as its own name parameter, so ["a b", "c"] becomes
        /// "?name=a+b&amp;name=c". An empty sequence leaves a single empty "?name=".
        /// </summary>
        public async Task<List<DeviceScriptFileContract>> DownloadScriptsAsync(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            Log.Debug("Downloading scripts");
            var header = CreateAuthorizationHeader(claimsToken);
            var response = await RequestAsync<DeviceScriptFilesContract, object>($"GET:{UriDeviceScriptsDownload}?name=" +
                string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode)), null, header).ConfigureAwait(false);
            return response?.Data;
        }

        /// <summary>
        /// Calls the fetcher's upload directly with no verb prefix, bypassing RequestAsync, so a
        /// not-acceptable reply here is not turned into the version exception.
        /// </summary>
        public async Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
        {
            Log.Debug("Uploading logs");

            var header = CreateAuthorizationHeader(claimsToken);
            var uri = string.Format(UriUploadLogs, id, controllerHostname);
            await _fetcher.UploadAsync(uri, filePath, header)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Posts with no body and discards the reply; failures propagate to the caller.
        /// </summary>
        public async Task LogOutAsync(ClaimsToken claimsToken)
        {
            var header = CreateAuthorizationHeader(claimsToken);
            await RequestAsync<object,object>("POST:" + UriLogout, null, header).ConfigureAwait(false);
        }
    }
}
