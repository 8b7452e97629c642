// Stand-in for the collective (controller and gateways) of the VPN client: not the real product.
// Runs the collective's parts on 127.0.0.1; usable from a program (Program.cs) or in-process from tests.
namespace Collective;

using System.Net;
using Collective.Controller;
using Collective.Gateway;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public sealed class CollectiveServer : IAsyncDisposable
{
    private WebApplication? _controller;

    /// <summary>The gateways of the sites (started with the controller).</summary>
    public GatewayServer? Gateways { get; private set; }

    public string DataFolder { get; private set; } = "";

    public CollectiveData Data { get; private set; } = new();

    public CertificateAuthority Ca { get; private set; } = null!;

    public CertificateAuthority? NextCa { get; private set; }

    /// <summary>https://127.0.0.1:port/ of the controller.</summary>
    public Uri ControllerUrl { get; private set; } = null!;

    /// <summary>
    /// Starts the controller over the data folder (collective.json, CA files; both made when
    /// missing) and returns the profile URL of the first identity provider.
    /// </summary>
    public async Task<string> StartAsync(string dataFolder, int port = 0)
    {
        DataFolder = Directory.CreateDirectory(dataFolder).FullName;
        Data = CollectiveData.LoadOrCreate(DataFolder);
        Ca = CertificateAuthority.LoadOrCreate(DataFolder, "ca");
        NextCa = Data.NextCa ? CertificateAuthority.LoadOrCreate(DataFolder, "next-ca") : null;
        Gateways = new GatewayServer(this);
        Gateways.Start();

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = DataFolder });
        builder.Logging.ClearProviders();
        var serverCertificate = Ca.IssueServerCertificate();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(serverCertificate)));
        builder.Services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options => options.Limits.MaxRequestBodySize = 64 * 1024 * 1024);
        _controller = builder.Build();
        ControllerRoutes.Map(_controller, this);
        ClientUpdateRoutes.Map(_controller, this);
        Gateways.MapAdminRoute(_controller);
        await _controller.StartAsync().ConfigureAwait(false);

        var address = _controller.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.GetRequiredFeature<IServerAddressesFeature>().Addresses.First();
        ControllerUrl = new Uri($"https://127.0.0.1:{new Uri(address).Port}/");
        return ProfileUrl(Data.IdentityProviders.First().Name);
    }

    /// <summary>The URL a user gives the client: controller address, identity provider and CA fingerprint.</summary>
    public string ProfileUrl(string identityProviderName, string? fingerprint = null) =>
        $"{ControllerUrl}?idp={Uri.EscapeDataString(identityProviderName)}&fingerprint={fingerprint ?? Ca.Fingerprint}";

    /// <summary>Completes when the process is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _controller!.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        if (Gateways != null)
        {
            await Gateways.DisposeAsync().ConfigureAwait(false);
        }

        if (_controller != null)
        {
            await _controller.DisposeAsync().ConfigureAwait(false);
        }
    }
}
