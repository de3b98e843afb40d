using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Tests.RemoteServer.Queue;

[CollectionDefinition(nameof(RemoteServerProcess))]
public sealed class RemoteServerProcessCollection : ICollectionFixture<RemoteServerProcess>;

/// <summary>
/// pelvazo-remote started as a user starts it (TLS SelfSigned on loopback) on a data folder whose
/// library is written through the project's context: four tracks and a playlist "Evening" of the
/// last three. Admin commands run in processes of their own, as a user runs them.
/// </summary>
public sealed class RemoteServerProcess : IAsyncLifetime
{
    private readonly string _data = Directory.CreateTempSubdirectory("pelvazo-served-").FullName;
    private readonly StringBuilder _log = new();
    private Process? _server;

    public int Port { get; } = RemoteServerHostTests.FreePort();
    public List<int> TrackIds { get; } = new();
    public int PlaylistId { get; private set; }
    /// <summary>The token of the device "phone", added before the server starts.</summary>
    public string Token { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var options = new DbContextOptionsBuilder<PelvaZoDbContext>().UseSqlite($"DataSource={Path.Combine(_data, "pelvazo.db")}").Options;
        await using (var db = new PelvaZoDbContext(options))
        {
            await db.Database.MigrateAsync();
            var folder = new LibraryFolder { FolderName = "Music", FolderPath = _data, IsEnabled = true };
            var tracks = Enumerable.Range(1, 4).Select(i => new Track
            {
                LibraryFolder = folder, FilePath = Path.Combine(_data, $"t{i}.flac"), Title = $"Song {i}", Artist = "Band",
                DurationMs = 1000 * i, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow,
            }).ToList();
            var playlist = new Playlist { Name = "Evening", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
            db.Tracks.AddRange(tracks);
            db.Playlists.Add(playlist);
            await db.SaveChangesAsync();
            db.PlaylistTracks.AddRange(tracks.Skip(1).Select((t, i) => new PlaylistTrack { PlaylistId = playlist.Id, TrackId = t.Id, Position = i, AddedAt = DateTime.UtcNow }));
            await db.SaveChangesAsync();
            TrackIds.AddRange(tracks.Select(t => t.Id));
            PlaylistId = playlist.Id;
        }

        SqliteConnection.ClearAllPools();
        Token = (await AddDeviceAsync("phone")).Token;
        _server = Process.Start(Info(["--port", Port.ToString(), "--tls", "SelfSigned"]))!;
        _server.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _server.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        using var http = Client(null);
        for (var attempt = 0; attempt < 120 && !_server.HasExited; attempt++)
        {
            try
            {
                if ((await http.GetAsync("/api/v1/health")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(250);
        }

        throw new InvalidOperationException("pelvazo-remote did not start:\n" + _log);
    }

    public async Task DisposeAsync()
    {
        if (_server is { HasExited: false }) _server.Kill(true);
        _server?.Dispose();
        try { Directory.Delete(_data, true); } catch (IOException) { }
        await Task.CompletedTask;
    }

    private ProcessStartInfo Info(string[] args)
    {
        var start = new ProcessStartInfo("dotnet", ["pelvazo-remote.dll", .. args])
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["PELVAZO_DATA_DIR"] = _data;
        return start;
    }

    /// <summary>Runs an admin command in its own process and returns what it printed.</summary>
    public async Task<string> CommandAsync(params string[] args)
    {
        using var process = Process.Start(Info(args))!;
        var (output, error) = (process.StandardOutput.ReadToEndAsync(), process.StandardError.ReadToEndAsync());
        await process.WaitForExitAsync();
        Assert.True(process.ExitCode == 0, await error);
        return await output;
    }

    public async Task<(string Id, string Token)> AddDeviceAsync(string name)
    {
        var lines = (await CommandAsync("--add-device", name)).Split('\n', StringSplitOptions.TrimEntries);
        string Value(string key) => lines.First(line => line.StartsWith(key + "=")).Split('=', 2)[1];
        return (Value("id"), Value("token"));
    }

    /// <summary>A client of the API; it takes the self-signed certificate without a pin.</summary>
    public HttpClient Client(string? token) => RemoteApiClient.Create($"https://127.0.0.1:{Port}", token);

    /// <summary>A hub session of the remote client (002) that pins the certificate the server serves now.</summary>
    public async Task<HubListener> ListenAsync(string token)
        => await HubListener.StartAsync(new Uri($"https://127.0.0.1:{Port}"), token, (await CommandAsync("--print-fingerprint")).Trim());
}

internal static class RemoteApiClient
{
    public static HttpClient Create(string address, string? token)
    {
        var handler = new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true } };
        var http = new HttpClient(handler) { BaseAddress = new Uri(address) };
        if (token is not null) http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return http;
    }

    /// <summary>Sends a request with an optional JSON body and returns the status and, for a problem, its type.</summary>
    public static async Task<(HttpStatusCode Status, string? Type)> SendAsync(this HttpClient http, string method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), path) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        var type = text.StartsWith('{') && JsonDocument.Parse(text).RootElement.TryGetProperty("type", out var value) ? value.GetString() : null;
        return (response.StatusCode, type);
    }

    public static async Task<HttpStatusCode> SendOkAsync(this HttpClient http, string method, string path, object? body = null)
    {
        var (status, type) = await http.SendAsync(method, path, body);
        Assert.True((int)status < 300, $"{method} {path}: {status} {type}");
        return status;
    }
}

/// <summary>Collects the hub events a <see cref="RemoteHubSession"/> raises.</summary>
public sealed class HubListener : IAsyncDisposable
{
    private readonly List<object> _events = new();

    private HubListener(RemoteHubSession session)
    {
        Session = session;
        session.SessionChanged += Add;
        session.PlaylistChanged += Add;
        session.PlaybackMoved += Add;
        session.PlaybackChanged += Add;
        session.PairingRotated += Add;
        session.Revoked += Add;
    }

    public RemoteHubSession Session { get; }

    public static async Task<HubListener> StartAsync(Uri endpoint, string token, string fingerprint)
    {
        var pins = new MemoryPinStore();
        await pins.SetAsync($"{endpoint.Host}:{endpoint.Port}", fingerprint);
        var listener = new HubListener(RemoteHubSession.Build(endpoint, token, pins,
            httpMessageHandlerFactory: () => new CertificatePinningHandler(pins, new SocketsHttpHandler())));
        await listener.Session.StartAsync();
        return listener;
    }

    private void Add(object payload)
    {
        lock (_events) _events.Add(payload);
    }

    /// <summary>Takes the first event of type <typeparamref name="T"/> that matches, waiting up to 20 s.</summary>
    public async Task<T> NextAsync<T>(Func<T, bool>? match = null)
    {
        for (var waited = 0; waited < 20_000; waited += 50)
        {
            lock (_events)
            {
                if (_events.OfType<T>().FirstOrDefault(e => match?.Invoke(e) ?? true) is { } found)
                {
                    _events.Remove(found);
                    return found;
                }
            }

            await Task.Delay(50);
        }

        throw new TimeoutException($"No {typeof(T).Name} arrived; heard {string.Join(", ", _events)}.");
    }

    public ValueTask DisposeAsync() => Session.DisposeAsync();

    private sealed class MemoryPinStore : IPinnedCertStore
    {
        private readonly Dictionary<string, string> _pins = new();

        public ValueTask<string?> TryGetAsync(string host, CancellationToken ct = default)
        {
            lock (_pins) return ValueTask.FromResult(_pins.GetValueOrDefault(host));
        }

        public ValueTask SetAsync(string host, string fingerprint, CancellationToken ct = default)
        {
            lock (_pins) _pins[host] = fingerprint;
            return ValueTask.CompletedTask;
        }

        public ValueTask RemoveAsync(string host, CancellationToken ct = default)
        {
            lock (_pins) _pins.Remove(host);
            return ValueTask.CompletedTask;
        }
    }
}
