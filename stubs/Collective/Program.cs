// Stand-in for the collective (controller and gateways) of the VPN client: not the real product.
// Usage: dotnet run --project stubs/Collective -- --data <folder> [--port <port>]
// Prints the profile URL to give the client, then serves until stopped (Ctrl+C or SIGTERM).
using Collective;

string? dataFolder = null;
var port = 0;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--data": dataFolder = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1]); break;
    }
}

if (dataFolder == null)
{
    Console.Error.WriteLine("Usage: Collective --data <folder> [--port <port>]");
    return 2;
}

await using var server = new CollectiveServer();
var profileUrl = await server.StartAsync(dataFolder, port);
Console.WriteLine($"Controller: {server.ControllerUrl}");
Console.WriteLine($"Profile URL: {profileUrl}");
await server.WaitForShutdownAsync();
return 0;
