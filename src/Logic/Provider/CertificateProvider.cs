/*
 * Manages the CA certificate and the client (VPN) certificate for a controller connection. A CA
 * certificate is read from secure storage first and fetched from the controller only when it is
 * missing and fetching is allowed. A "next" CA certificate is fetched and stored under the
 * controller host. The VPN certificate is reused from storage unless a forced update is set.
 * Otherwise a new RSA key pair is generated, the controller signs its public key, and the
 * resulting certificate is built and stored. Property setters raise update events so subscribers
 * see certificate changes.
 */
using System.Diagnostics;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Client.Ui;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Telemetry;

namespace Shared.Client.Logic.Provider;

public class CertificateProvider : ICertificateProvider
{
    private readonly ISecureStorage secureStorage;
    private readonly ITokenProvider tokenProvider;
    private readonly ISslProvider sslProvider;
    private String _caCertificate;
    private String _vpnCertificate;

    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
    {
        this.secureStorage = secureStorage;
        this.tokenProvider = tokenProvider;
        this.sslProvider = sslProvider;
    }

    /// <summary>
    /// Convenience constructor that uses a new SslProvider for key generation and certificate
    /// building.
    /// </summary>
    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
        : this(secureStorage, tokenProvider, new SslProvider())
    { }

    public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    public event CaCertificateInfoUpdated OnCaCertificateUpdated;

    public String CaCertificate
    {
        get => this._caCertificate;
        set
        {
            // The update event fires only when the value actually changes, so assigning an equal
            // string raises nothing.
            if (this._caCertificate != value)
            {
                this._caCertificate = value;
                this.OnCaCertificateUpdated?.Invoke();
            }
        }
    }

    /// <summary>
    /// When this is VpnCert, RetrieveVpnCertificateAsync ignores a stored certificate and renews
    /// it. A successful renewal resets it to NoUpdate.
    /// </summary>
    public CertificationForceUpdate CertificationForceUpdate { get; set; }

    public String VpnCertificate
    {
        get => this._vpnCertificate;
        // Unlike the CA setter, this raises OnVpnCertificateUpdated on every assignment, even when
        // the value is unchanged or null.
        private set
        {
            this._vpnCertificate = value;
            this.OnVpnCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Returns null when the certificate came from storage, and returns the fetched value when it
    /// came from the controller, so callers can tell the source apart. Both paths update
    /// CaCertificate.
    /// </summary>
    public async Task<String> RetrieveCaCertificateAsync(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, Boolean throwIfNotStoredInSystem)
    {
        // When the controller URL is null, the host is null, and that null is passed to storage as
        // the lookup key.
        String caCertificate = await storage.FetchCaCertificateAsync(controllerUrl.Url?.Host, throwIfNotStoredInSystem)
            .ConfigureAwait(false);

        if (!String.IsNullOrEmpty(caCertificate))
        {
            Log.Info($"CA certificate found in the storage for '{controllerUrl.Url?.Host}'.");
            this.CaCertificate = caCertificate;

            return null;
        }

        // With nothing in storage and throwIfNotStoredInSystem set, this throws instead of falling
        // back to the controller.
        if (throwIfNotStoredInSystem)
        {
            Log.Warn("No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");

            throw new CertificateInvalidException(isCertificateExpired: false);
        }

        Log.Info("No CA certificate found in storage. Retrieving from controller.");
        String controllerReturnedCaCertificate = await fetcher.GetCaCertificateAsync(controllerUrl)
            .ConfigureAwait(false);

        this.CaCertificate = controllerReturnedCaCertificate;

        return this.CaCertificate;
    }

    /// <summary>
    /// Only HttpNotFoundException is caught, and it is treated as "no next certificate". Any other
    /// failure propagates to the caller.
    /// </summary>
    public async Task RetrieveNextCaCertificateAsync(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
    {
        try
        {
            Log.Info("Checking next CA certificate.");
            String nextCaCertificate = await fetcher.GetNextCaCertificateAsync().ConfigureAwait(false);

            if (nextCaCertificate == null)
            {
                Log.Info("No next CA certificate returned. Nothing to store.");

                return;
            }

            String host = controllerUrl.Url?.Host;
            if (host == null)
            {
                Log.Info("No host name to associate with certificate; skipping.");

                return;
            }

            Log.Info("Received a next CA certificate. Storing it.");
            // Stored through the injected storage field, keyed by the controller host.
            await this.secureStorage.StoreNextCaCertificateAsync(host, nextCaCertificate)
                .ConfigureAwait(false);
        }
        catch (HttpNotFoundException)
        {
            Log.Info("No next CA certificate in the system.");
        }
    }

    public async Task<Boolean> RetrieveVpnCertificateAsync(IVpnCertificateFetcher fetcher, ISecureStorage storage, String storageName)
    {
        // The distinguished name is used only in log messages here. It is null when there is no
        // claims token.
        String distinguishedName = this.tokenProvider.ClaimsToken?.Info.DistinguishedName;

        // Reload certificate from storage to make sure we have latest
        String certificate = await storage.FetchClientCertificateAsync(storageName)
                                            .ConfigureAwait(false);

        // A stored certificate is reused unless a forced VPN update is pending. An empty string
        // counts as missing.
        if (!String.IsNullOrEmpty(certificate) && this.CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            this.VpnCertificate = certificate;
            Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");

            return true;
        }

        Log.Info(this.VpnCertificate == null
                ? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair."
                : $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair.");

        const string activityName = "evsatix.signin.vpn_certificate.generate_key_pair";
        // Key generation runs inside a telemetry activity carrying the current metadata, and the
        // activity returns the key pair.
        RsaKeyPair rsaKeyPair = StratusTelemetry.RunActivityWithCurrentMetadata(activityName, this.sslProvider.GenerateKeyPair);

        Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

        (Boolean gotVpnCertificateSignedRequest, String vpnCertificateSignRequest) = await SignVpnCertificateAsync(rsaKeyPair.PublicKey, fetcher)
            .ConfigureAwait(false);

        // On failure, the backing field is set back to the stored certificate directly, so no
        // update event fires. The force-update flag is left as it was.
        if (!gotVpnCertificateSignedRequest || vpnCertificateSignRequest == null)
        {
            Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
            this._vpnCertificate = certificate; // Set old certificate (may be null)

            return false;
        }

        // The force-update flag is cleared only once a signed response has arrived, so a failed
        // attempt leaves renewal pending for the next call.
        Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
        Log.Debug(vpnCertificateSignRequest);

        // Renewal completed, so set flag to false
        this.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;

        Log.Info($"VPN certificate retrieved for {distinguishedName}.");

        // The certificate is built from the generated key pair and the controller's signing
        // result. It is then saved under storageName through the injected storage rather than the
        // storage parameter.
        this.VpnCertificate = this.sslProvider.CreateCertificate(rsaKeyPair, vpnCertificateSignRequest);

        await this.secureStorage.StoreClientCertificateAsync(storageName, this.VpnCertificate).ConfigureAwait(false);

        return true;
    }

    /// <summary>
    /// A null response from the fetcher is the only failure signal; the success flag just mirrors
    /// result != null.
    /// </summary>
    private static async Task<(Boolean success, String vpnCertificateSignRequest)> SignVpnCertificateAsync(String rsaPublicKey, IVpnCertificateFetcher fetcher)
    {
        String result = await fetcher.SignVpnCertificateAsync(rsaPublicKey).ConfigureAwait(false);

        return (result != null, result);
    }

    public async Task RemoveClientCertificateAsync(ControllerUrl controllerUrl)
    {
        // Without a claims token there is no distinguished name to build the storage name from, so
        // nothing is removed.
        if (this.tokenProvider.ClaimsToken == null)
        {
            return;
        }

        String storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, this.tokenProvider.ClaimsToken.Info.DistinguishedName);
        await this.secureStorage.RemoveClientCertificateAsync(storageName).ConfigureAwait(false);
    }

    /// <summary>
    /// Clearing goes through the setter, so OnVpnCertificateUpdated fires.
    /// </summary>
    public void CleanLoginTokens()
    {
        this.VpnCertificate = null;
    }

    /// <summary>
    /// Returns an empty SpaConfig when the site has no SPA key. Otherwise the name falls back to
    /// the site Id when SpaKeyName is null.
    /// </summary>
    public SpaConfig GetSpa(EntitlementToken entitlementToken)
    {
        var spaConfig = new SpaConfig();

        if (entitlementToken.SiteInfo.SpaKey != null)
        {
            spaConfig.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
            spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
        }

        return spaConfig;
    }
}
