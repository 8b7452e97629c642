// Stand-in for the user's browser in a SAML sign-in of the VPN client: not a real browser. It opens
// the link the client sent, fills in the identity provider's sign-in form (unless the provider still
// knows the user from its cookie) and follows the redirect back to the client's loopback address.
namespace Collective;

using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Web;

public sealed class SamlBrowser : IDisposable
{
    private readonly HttpClient _client;

    /// <param name="ca">The collective's CA, which the browser trusts.</param>
    public SamlBrowser(CertificateAuthority ca)
    {
        _client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            CookieContainer = new CookieContainer(),
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            {
                using var chain = new X509Chain { ChainPolicy = { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck } };
                chain.ChainPolicy.CustomTrustStore.Add(ca.Certificate);
                return certificate != null && chain.Build(certificate);
            },
        });
    }

    /// <summary>Signs in through the link; returns the status of the client's answer (200 when it took the response), or of the sign-in form when it was refused.</summary>
    public async Task<HttpStatusCode> SignInAsync(string link, string username, string password)
    {
        var uri = new Uri(link);
        var page = await _client.GetAsync(uri);
        if (page.StatusCode != HttpStatusCode.Redirect)
        {
            var query = HttpUtility.ParseQueryString(uri.Query);
            page = await _client.PostAsync(new Uri(uri, "/saml/sign-in"), new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["provider"] = query["provider"] ?? "", ["redirect"] = query["redirect"] ?? "", ["username"] = username, ["password"] = password,
            }));
        }

        return page.StatusCode == HttpStatusCode.Redirect ? (await _client.GetAsync(page.Headers.Location)).StatusCode : page.StatusCode;
    }

    public void Dispose() => _client.Dispose();
}
