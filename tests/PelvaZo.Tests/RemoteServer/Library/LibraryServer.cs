/*
 * Starts pelvazo-remote as a child dotnet process over a library that TestLibrary builds in a
 * temporary folder. One instance serves every test class in the LibraryServer collection.
 * InitializeAsync builds the library and opens the same SQLite database through its own service
 * provider. It then mints a device token and maps titles to track ids before starting the server,
 * so the token exists before any request. StartAsync polls the health route until it answers, and
 * DisposeAsync kills every process started before it clears the SQLite pool and deletes the
 * folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PelvaZo.Data;
using PelvaZo.Remote.Server.Internal;

namespace PelvaZo.Tests.RemoteServer.Library;

/// <summary>
/// xUnit creates one LibraryServer and hands it to each test class marked with this collection.
/// </summary>
[CollectionDefinition(nameof(LibraryServer))]
public sealed class LibraryServerCollection : ICollectionFixture<LibraryServer>;

/// <summary>
/// pelvazo-remote started as a user starts it (a child process on a free loopback port, with
/// --max-transcodes 1) over a <see cref="TestLibrary"/>, and a client holding a device token.
/// </summary>
public sealed class LibraryServer : IAsyncLifetime
{
    /// <summary>
    /// Each fixture gets its own temporary directory, holding music/, data/ and art.jpg.
    /// </summary>
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("pelvazo-library-server-");
    private readonly List<Process> _servers = [];
    private ServiceProvider _services = null!;

    public HttpClient Http { get; private set; } = null!;
    public string Music { get; private set; } = null!;
    public string Data => Path.Combine(_root.FullName, "data");
    public string Token { get; private set; } = null!;
    /// <summary>
    /// Resolves the singleton factory on each use, so it works only after InitializeAsync has built
    /// the provider.
    /// </summary>
    public IDbContextFactory<PelvaZoDbContext> Db => _services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>();

    /// <summary>Track ids by title.</summary>
    public Dictionary<string, int> Ids { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Music = await TestLibrary.BuildAsync(_root.FullName);
        // Registered as a singleton and pointed at the same database file the child server reads.
        _services = new ServiceCollection()
            .AddDbContextFactory<PelvaZoDbContext>(o => o.UseSqlite($"DataSource={Path.Combine(Data, "pelvazo.db")}"), ServiceLifetime.Singleton)
            .BuildServiceProvider();
        // The token is minted straight into the database, and its raw value becomes the bearer on
        // every request.
        Token = (await new TokenService(Db, NullLogger<TokenService>.Instance).MintAsync("phone")).RawToken;
        await using (var db = await Db.CreateDbContextAsync())
            Ids = await db.Tracks.ToDictionaryAsync(t => t.Title!, t => t.Id);
        Http = await StartAsync(null, "--max-transcodes", "1");
    }

    /// <summary>How pelvazo-remote is started on this data.</summary>
    public ProcessStartInfo Remote(params string[] args)
    {
        // Runs the server dll from the test output directory, with both output streams redirected.
        var start = new ProcessStartInfo("dotnet", ["pelvazo-remote.dll", .. args])
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Points the child at this fixture's data folder instead of a user's.
        start.Environment["PELVAZO_DATA_DIR"] = Data;
        return start;
    }

    /// <summary>Runs an admin command on the same data in its own process and returns what it printed.</summary>
    public async Task<string> CommandAsync(params string[] args)
    {
        using var process = Process.Start(Remote(args))!;
        // Both streams are read at once before waiting, so a full pipe cannot stall the child.
        var (output, error) = (process.StandardOutput.ReadToEndAsync(), process.StandardError.ReadToEndAsync());
        await process.WaitForExitAsync();
        // The captured stderr becomes the failure message when the command exits nonzero.
        Assert.True(process.ExitCode == 0, await error);
        return await output;
    }

    /// <summary>
    /// Starts another pelvazo-remote on the same data; environment values override the test's. With
    /// --tls the client takes the server's self-signed certificate without a pin.
    /// </summary>
    public async Task<HttpClient> StartAsync(IDictionary<string, string>? environment, params string[] args)
    {
        var port = RemoteServerHostTests.FreePort();
        var start = Remote(["--port", port.ToString(), .. args]);
        // The caller's entries are applied after Remote sets PELVAZO_DATA_DIR, so they can
        // override it.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
            start.Environment[key] = value;
        var log = new StringBuilder();
        var server = Process.Start(start)!;
        _servers.Add(server);
        // Output events arrive on other threads, so each append locks the shared log.
        server.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        server.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        // With --tls any server certificate is accepted.
        var http = args.Contains("--tls")
            ? new HttpClient(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true } }) { BaseAddress = new Uri($"https://127.0.0.1:{port}") }
            : new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        // Up to 120 tries at 250 ms, about 30 seconds, and it gives up early if the process has
        // exited.
        for (var attempt = 0; attempt < 120 && !server.HasExited; attempt++)
        {
            try
            {
                // A refused connection while the server starts throws HttpRequestException, which
                // is ignored until the next try.
                if ((await http.GetAsync("/api/v1/health")).IsSuccessStatusCode) return http;
            }
            catch (HttpRequestException)
            {
            }
            await Task.Delay(250);
        }
        // The exception carries everything the process printed, which shows why it did not start.
        lock (log) throw new InvalidOperationException("pelvazo-remote did not start: " + log);
    }

    public async Task<T> GetAsync<T>(string path, HttpClient? http = null)
    {
        var response = await (http ?? Http).GetAsync(path);
        // On failure the message holds the path, the numeric status and the body.
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>The status and the problem body's type of an answer.</summary>
    public static async Task<(HttpStatusCode Status, string? Type)> ProblemAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        // Only a body starting with { is parsed, and a missing type property gives null.
        var type = body.StartsWith('{') && JsonDocument.Parse(body).RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;
        return (response.StatusCode, type);
    }

    public async Task DisposeAsync()
    {
        foreach (var server in _servers)
        {
            // Kill(true) also ends any child processes of the server.
            if (!server.HasExited) server.Kill(true);
            await server.WaitForExitAsync();
            server.Dispose();
        }
        await _services.DisposeAsync();
        // Clearing the pool releases pooled SQLite connections so that the folder can be deleted.
        SqlitePool.Clear(Path.Combine(Data, "pelvazo.db"));
        _root.Delete(recursive: true);
    }
}
