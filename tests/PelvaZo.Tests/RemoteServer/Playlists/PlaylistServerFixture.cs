using System.Diagnostics;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using PelvaZo.Stubs.AiChat;

namespace PelvaZo.Tests.RemoteServer.Playlists;

/// <summary>
/// A library database with a few tagged tracks, pelvazo-remote serving it as a child process
/// (started as ProgramTests starts it), a device token from --add-device, and the Ollama
/// stand-in that the database's AI settings point at.
/// </summary>
public sealed class PlaylistServerFixture : IAsyncLifetime
{
    private readonly string _data = Directory.CreateTempSubdirectory("pelvazo-playlists-").FullName;
    private Process? _server;
    private WebApplication? _ai;

    public HttpClient Http { get; private set; } = null!;
    public string Token { get; private set; } = null!;

    /// <summary>Track ids by title.</summary>
    public Dictionary<string, int> Tracks { get; } = new();

    public async Task InitializeAsync()
    {
        var aiUrl = $"http://127.0.0.1:{RemoteServerHostTests.FreePort()}";
        _ai = AiChatServer.Build(["--urls", aiUrl]);
        await _ai.StartAsync();
        await CreateLibraryAsync(aiUrl);

        var (_, output) = await RunRemoteAsync("--add-device", "tests");
        Token = output.Split('\n').Single(line => line.StartsWith("token=")).Trim()[6..];
        var port = RemoteServerHostTests.FreePort();
        _server = Process.Start(RemoteStart("--port", port.ToString()))!;
        // The server logs each request; reading its output keeps the pipe from filling up.
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/v1/") };
        for (var attempt = 0; attempt < 120 && !_server.HasExited; attempt++)
        {
            await Task.Delay(250);
            try { if ((await Http.GetAsync("health")).IsSuccessStatusCode) break; } catch (HttpRequestException) { }
        }
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
    }

    private async Task CreateLibraryAsync(string aiUrl)
    {
        var options = new DbContextOptionsBuilder<PelvaZoDbContext>()
            .UseSqlite($"DataSource={Path.Combine(_data, "pelvazo.db")};Pooling=False").Options;
        await using var db = new PelvaZoDbContext(options);
        await db.Database.MigrateAsync();
        var folder = new LibraryFolder { FolderName = "Music", FolderPath = _data, IsEnabled = true };
        (string Artist, string Title, string Genre)[] library =
        [
            ("Aurora Lane", "Night Drive", "Synthpop"), ("Aurora Lane", "Glass City", "Synthpop"),
            ("Neon Harbor", "Pulse Line", "Synthpop"), ("Velvet Static", "Slow Tide", "Synthpop"),
            ("Blue Meridian", "Delta Road", "Blues"), ("Iron Canyon", "Steel Rain", "Metal"),
        ];
        foreach (var (artist, title, genre) in library)
        {
            var track = new Track
            {
                LibraryFolder = folder, FilePath = Path.Combine(_data, title + ".flac"), Artist = artist, Title = title,
                Year = 2020, DurationMs = 200_000, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow,
            };
            track.Genres.Add(new TrackGenre { Genre = genre, Confidence = 90, IsPrimary = true, Source = "test" });
            db.Tracks.Add(track);
        }
        var prefs = await db.UserPreferences.OrderBy(p => p.Id).FirstAsync();
        (prefs.SemanticTagProvider, prefs.OllamaBaseUrl, prefs.OllamaMetadataSuggestionModel) = ("ollama", aiUrl, "stand-in");
        await db.SaveChangesAsync();
        foreach (var track in db.Tracks)
            Tracks[track.Title!] = track.Id;
    }

    private ProcessStartInfo RemoteStart(params string[] args)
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

    private async Task<(int Code, string Output)> RunRemoteAsync(params string[] args)
    {
        using var process = Process.Start(RemoteStart(args))!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, output);
    }

    public async Task DisposeAsync()
    {
        Http?.Dispose();
        if (_server is { HasExited: false }) _server.Kill(true);
        _server?.Dispose();
        if (_ai is not null) await _ai.DisposeAsync();
        Directory.Delete(_data, true);
    }
}
