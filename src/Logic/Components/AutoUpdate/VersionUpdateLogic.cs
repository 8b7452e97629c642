/*
 * Stores the update URL the controller announces and raises Available only when it differs from
 * the stored one; StartUpdatingAsync later downloads from that stored URL. Every state change goes
 * through the same UpdateStateChangedAsync event, and each report is awaited before the method
 * goes on. The TLS check of the download accepts a certificate the system trusts, or one that
 * IssuedBy can chain to a PEM CA fetched from secure storage.
 */
namespace Shared.Client.Logic.Components.AutoUpdate;

using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

/// <summary>
/// Keeps the client update the controller announced and, when the user starts it, downloads the
/// package into the update folder, reporting Downloading and then Downloaded or Error. No installer
/// is run. The server is trusted by the system or by the CA stored for its host (the collective's).
/// </summary>
public class VersionUpdateLogic : IVersionUpdateLogic
{
    private readonly string _updateFolder;
    private readonly ISecureStorage _secureStorage;
    /// <summary>
    /// The last announced URL; null until the first announcement. Nothing here clears it, so
    /// HasPendingVersionUpdate stays true after a download.
    /// </summary>
    private string? _clientUpdateUrl;

    public VersionUpdateLogic(string updateFolder, ISecureStorage secureStorage)
    {
        _updateFolder = updateFolder;
        _secureStorage = secureStorage;
    }

    public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

    public bool HasPendingVersionUpdate() => _clientUpdateUrl != null;

    public async Task<(bool success, ErrorMessage error)> StartUpdatingAsync()
    {
        var url = _clientUpdateUrl;
        // A null or relative URL fails here before any report, so listeners see Downloading only
        // when a request is about to be made.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return (false, new ErrorMessage("No client update is available."));
        }

        await ReportAsync(UpdateClientState.Downloading, url).ConfigureAwait(false);
        try
        {
            // Fetched before the client is built so the validation callback can capture it; a null
            // CA leaves only system trust, because IssuedBy then returns false.
            var caPem = await _secureStorage.FetchCaCertificateAsync(uri.Host, false).ConfigureAwait(false);
            // A new client for each download; disposing it at the end of the method also disposes
            // the handler it was given.
            using var client = new HttpClient(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, errors) => errors == SslPolicyErrors.None || IssuedBy(certificate, caPem) } });
            var bytes = await client.GetByteArrayAsync(uri).ConfigureAwait(false);
            var path = Path.Combine(Directory.CreateDirectory(_updateFolder).FullName, Path.GetFileName(uri.LocalPath) is { Length: > 0 } name ? name : "client-update");
            await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
            Log.Info($"Client update downloaded to '{path}' ({bytes.Length} bytes).");
            await ReportAsync(UpdateClientState.Downloaded, url).ConfigureAwait(false);
            // Success carries no error, so callers read the error only when success is false.
            return (true, null!);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            // Only network, file and timeout or cancellation failures become an Error report; any
            // other exception propagates without one.
            Log.Warn($"Downloading the client update from '{url}' failed: {e.Message}");
            await ReportAsync(UpdateClientState.Error, url).ConfigureAwait(false);
            return (false, new ErrorMessage($"The client update could not be downloaded: {e.Message}"));
        }
    }

    public async Task<bool> TriggerVersionUpdateAsync(string clientUpdateUrl, bool forceClientUpdate)
    {
        Log.Info($"Client update available at '{clientUpdateUrl}' (forced: {forceClientUpdate}).");
        // Only a URL different from the stored one is reported, so repeated announcements of the
        // same update raise Available once.
        var changed = _clientUpdateUrl != clientUpdateUrl;
        _clientUpdateUrl = clientUpdateUrl;
        if (changed)
        {
            await ReportAsync(UpdateClientState.Available, clientUpdateUrl).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// With no subscriber this is a completed task; with several subscribers, only the task of the
    /// last one is awaited.
    /// </summary>
    private Task ReportAsync(UpdateClientState state, string url) =>
        UpdateStateChangedAsync?.Invoke(new UpdateClientResult { State = state, UpdateLink = url }) ?? Task.CompletedTask;

    private static bool IssuedBy(X509Certificate? certificate, string? caPem)
    {
        // Without a certificate or a stored CA the fallback rejects, so only system trust applies.
        if (certificate == null || caPem == null)
        {
            return false;
        }

        using var ca = X509Certificate2.CreateFromPem(caPem);
        // Reloaded from its raw certificate bytes as an X509Certificate2, which the chain needs in
        // order to build.
        using var leaf = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        // CustomRootTrust makes the stored CA the only accepted root, and revocation lists are not
        // consulted.
        using var chain = new X509Chain { ChainPolicy = { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck } };
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        return chain.Build(leaf);
    }
}
