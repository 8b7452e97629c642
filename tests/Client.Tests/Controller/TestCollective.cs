namespace Client.Tests.Controller;

using System.Text.Json;
using Collective;

/// <summary>
/// The collective stand-in in this process, over a temporary data folder (deleted on dispose),
/// optionally with its own collective.json.
/// </summary>
public sealed class TestCollective : IAsyncDisposable
{
    private readonly CollectiveServer _server = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("collective-tests-").FullName;

    public CollectiveServer Server => _server;

    /// <summary>The profile URL of its first identity provider.</summary>
    public string ProfileUrl { get; private set; } = "";

    public static async Task<TestCollective> StartAsync(CollectiveData? data = null)
    {
        var collective = new TestCollective();
        if (data != null)
        {
            File.WriteAllText(Path.Combine(collective._folder, "collective.json"), JsonSerializer.Serialize(data, CollectiveData.Json));
        }

        collective.ProfileUrl = await collective._server.StartAsync(collective._folder);
        return collective;
    }

    public async ValueTask DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_folder, true);
    }
}
