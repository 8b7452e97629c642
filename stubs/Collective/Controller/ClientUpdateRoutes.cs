// Stand-in for the collective (controller and gateways) of the VPN client: not the real product.
// The controller's client update download: the file collective.json names (clientUpdateFile), from
// the data folder's client-update folder.
namespace Collective.Controller;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

public static class ClientUpdateRoutes
{
    public static void Map(WebApplication app, CollectiveServer server) =>
        app.MapGet("/client-update/{name}", (string name) =>
        {
            var path = Path.Combine(server.DataFolder, "client-update", Path.GetFileName(name));
            return name == server.Data.ClientUpdateFile && File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });
}
