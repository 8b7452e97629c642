/*
 * Parses the options and wires settings, secure storage, setup, status and session logic into one
 * business logic object. It then runs two loops: one calls that logic about every 200 ms, and the
 * other accepts UI connections on the loopback port. A quit from the status provider or the
 * caller's token completes one shared signal. The listener then stops, the loop is cancelled, open
 * connections are closed and every task is awaited.
 */
namespace Shared.Client.App;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Provider;
using Shared.Debug;

/// <summary>
/// The client service: <c>--data &lt;folder&gt; --ui-port &lt;port&gt; [--client-type desktop|web|connector|sso|headless]</c>.
/// It keeps its settings, secrets and logs in the data folder, serves every UI that connects to
/// 127.0.0.1:port, runs the business loop and ends when a UI calls quit.
/// </summary>
public static class Program
{
    private const int ControllerConnectionTimeoutSeconds = 30;
    /// <summary>
    /// The delay follows each pass, so two passes start at least this far apart, plus however long
    /// a pass takes.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(200);
    // Lets the answer to the quit call reach the UI before its connection is closed.
    private static readonly TimeSpan ShutdownGrace = TimeSpan.FromMilliseconds(200);

    public static int Main(string[] args)
    {
        // Parsed here only to name the log file before anything logs; if parsing fails, no file is
        // configured and RunAsync prints the usage and returns 2.
        if (TryParseArguments(args, out var dataFolder, out _, out _))
        {
            Log.Configure(Path.Combine(dataFolder, "logs", "client.log"), Log.Level);
        }

        return RunAsync(args).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Runs the service until quit (or <paramref name="cancellationToken"/>); returns the exit code
    /// (2 for arguments it cannot use). The log file is the process's: <see cref="Main"/> names it.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, CancellationToken cancellationToken = default)
    {
        if (!TryParseArguments(args, out var dataFolder, out var uiPort, out var clientType))
        {
            Console.Error.WriteLine("Usage: --data <folder> --ui-port <port> [--client-type desktop|web|connector|sso|headless]");
            return 2;
        }

        var logFolder = Path.Combine(dataFolder, "logs");
        Log.Info($"Starting the client service ({clientType}) with data folder '{dataFolder}'.");

        // SettingsManager is built first because SecureStorage subscribes to its store; reading
        // DeviceId next creates and saves a new id on a first run.
        var settingsManager = new SettingsManager(dataFolder, clientType);
        var secureStorage = new SecureStorage(dataFolder, settingsManager);
        var systemInformationProvider = new SystemInformationProvider(settingsManager.DeviceId);
        var versionUpdateLogic = new VersionUpdateLogic(Path.Combine(dataFolder, "updates"), secureStorage);
        var appConfiguration = new AppConfiguration(settingsManager, secureStorage, new PlatformTools(dataFolder));
        var setup = new Setup(dataFolder, settingsManager, secureStorage);
        var appSettings = new AppSettings
        {
            ClientType = clientType,
            CryptoKey = settingsManager.CryptoKey,
            AutoStart = settingsManager.AutoStart,
            AutoSaml = settingsManager.AutoSaml,
            PinCaching = settingsManager.PinCaching,
            NoIntroMessage = settingsManager.NoIntroMessage,
            Setup = setup
        };
        var sessionCollection = new SessionCollection(setup);
        // Each call builds fresh token and certificate providers and a fresh controller API, while
        // all of them share secure storage, system information and setup.
        var setupLogic = new SetupLogic(setup, settingsManager, () =>
        {
            var tokenProvider = new TokenProvider();
            var certificateProvider = new CertificateProvider(secureStorage, tokenProvider);
            var controllerApi = new ControllerApi(secureStorage, systemInformationProvider, certificateProvider, tokenProvider, setup, new DeviceClaimsHandler(), new OverrideSrcIpProvider(), ControllerConnectionTimeoutSeconds);
            return new ControllerLoginApi(controllerApi, certificateProvider, secureStorage, tokenProvider, false);
        });
        var logPackageHandler = new LogPackageHandler(logFolder);
        var statusProvider = new StatusProvider(setupLogic, logPackageHandler, settingsManager, secureStorage, systemInformationProvider, versionUpdateLogic, appSettings, sessionCollection);
        var sessionCollectionLogic = new SessionCollectionLogic(sessionCollection, setup, statusProvider, appConfiguration, appSettings, versionUpdateLogic, systemInformationProvider, logPackageHandler);
        // StatusProvider and SessionCollectionLogic need each other, so the link back is set once
        // both exist and before the loops start.
        statusProvider.SessionCollectionLogic = sessionCollectionLogic;
        var businessLogic = new BusinessLogic(setupLogic, sessionCollectionLogic);
        var incomingContractLogic = new EmpowerIncomingContractLogic(statusProvider);
        // After a blob replaces the stored settings, this picks up its crypto key, or the kept one
        // when the blob had none.
        secureStorage.OnReload += () => appSettings.CryptoKey = settingsManager.CryptoKey;
        if (settingsManager.IsWeb)
        {
            // The UI of a web client keeps the settings and secrets, and hands them back on ready.
            secureStorage.OnStored += () => statusProvider.SendStoredSettings(secureStorage.CreateBlob());
        }

        // RunContinuationsAsynchronously keeps the shutdown steps from running inline on the
        // thread that raises OnShutdown or cancels the token; TrySetResult makes repeated signals
        // harmless.
        var shutdown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        statusProvider.OnShutdown += () => shutdown.TrySetResult();
        using var cancellation = cancellationToken.Register(() => shutdown.TrySetResult());

        var listener = new TcpListener(IPAddress.Loopback, uiPort);
        listener.Start();
        Log.Info($"Waiting for UI connections on 127.0.0.1:{uiPort}.");

        using var stop = new CancellationTokenSource();
        var connections = new ConcurrentDictionary<EmpowerUiConnection, Task>();
        var businessLoop = RunBusinessLoopAsync(businessLogic, stop.Token);
        var acceptLoop = AcceptUiConnectionsAsync(listener, connections, stream => new(stream, statusProvider, incomingContractLogic, clientType == ClientType.Web));

        await shutdown.Task.ConfigureAwait(false);
        Log.Info("Shutting down the client service.");
        // Stopping the listener makes the pending accept throw, which ends the accept loop; the
        // cancel ends the business loop after its current pass.
        listener.Stop();
        stop.Cancel();
        await Task.Delay(ShutdownGrace).ConfigureAwait(false);
        foreach (var connection in connections.Keys)
        {
            connection.Close();
        }

        // An exception from any connection task or loop is rethrown here instead of returning 0.
        await Task.WhenAll(connections.Values.Append(businessLoop).Append(acceptLoop)).ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// Options are read as pairs, and the last value of a repeated key wins. Parsing fails on an
    /// odd count, an empty --data, a port outside 1 to 65535, or an unknown client type (case is
    /// ignored). For example, --client-type HEADLESS gives Headless.
    /// </summary>
    private static bool TryParseArguments(string[] args, out string dataFolder, out int uiPort, out ClientType clientType)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            options[args[i]] = args[i + 1];
        }

        dataFolder = options.GetValueOrDefault("--data", "");
        clientType = ClientType.Desktop;
        uiPort = 0;
        return args.Length % 2 == 0
            && dataFolder != ""
            && int.TryParse(options.GetValueOrDefault("--ui-port"), out uiPort) && uiPort is > 0 and <= IPEndPoint.MaxPort
            && (!options.TryGetValue("--client-type", out var type) || Enum.TryParse(type, true, out clientType));
    }

    /// <summary>
    /// The cancelled delay is swallowed so the loop ends at its check; an exception from
    /// ProcessAsync ends it and faults the task awaited at shutdown.
    /// </summary>
    private static async Task RunBusinessLoopAsync(BusinessLogic businessLogic, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await businessLogic.ProcessAsync(Time.GetTimeInSecondsSinceStart()).ConfigureAwait(false);
            try
            {
                await Task.Delay(TickInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private static async Task AcceptUiConnectionsAsync(TcpListener listener, ConcurrentDictionary<EmpowerUiConnection, Task> connections, Func<Stream, EmpowerUiConnection> createConnection)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }

            Log.Info("A UI connected.");
            var connection = createConnection(client.GetStream());
            // When a connection's RunAsync returns, its client is disposed and its entry removed,
            // so shutdown closes and awaits only live connections.
            connections[connection] = Task.Run(async () =>
            {
                await connection.RunAsync().ConfigureAwait(false);
                client.Dispose();
                connections.TryRemove(connection, out _);
                Log.Info("A UI disconnected.");
            });
        }
    }
}
