/*
 * Runs the remote server inside a service provider the way the desktop app does, with a SQLite
 * database, a certificate provisioner and password store in a temporary folder, and a fake player
 * registered as IHostPlayback. InitializeAsync migrates the database, then mints a device token,
 * then starts the host, so the token exists before any request. Each test opens a hub listener
 * pinned to the provisioner's current fingerprint. It then checks that a playback command, a
 * certificate rotation or a library scan sharing the provider's event bus each reaches the hub as
 * an event.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PelvaZo.Data;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Remote.Server.Security;
using PelvaZo.Remote.Server.Tls;
using PelvaZo.Tests.RemoteServer.Library;
using PelvaZo.Tests.Playback;
using PelvaZo.Hosting;
using PelvaZo.Services.Events;
using PelvaZo.Services.LibraryScanning;

namespace PelvaZo.Tests.RemoteServer.Queue;

/// <summary>
/// The server inside an app that has a player, as the desktop runs it: RemoteServerHost over the
/// app's services, with a test-registered IHostPlayback and a self-signed certificate.
/// </summary>
public sealed class HostPlayerTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, port, player
    /// and token.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pelvazo-host-").FullName;
    private readonly TestPlayer _player = new();
    /// <summary>
    /// The port was only free when FreePort checked it; the host binds it later, in
    /// InitializeAsync.
    /// </summary>
    private readonly int _port = RemoteServerHostTests.FreePort();
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before the test method, hence the null-forgiving
    /// initializer.
    /// </summary>
    private ServiceProvider _services = null!;
    private string _token = "";

    private RemoteServerHost Host => _services.GetRequiredService<RemoteServerHost>();
    /// <summary>
    /// The provisioner is registered as one instance, so this always returns the object the server
    /// uses and its CurrentFingerprint follows rotations.
    /// </summary>
    private CertificateProvisioner Provisioner => _services.GetRequiredService<CertificateProvisioner>();

    public async Task InitializeAsync()
    {
        // The player is registered as an instance, so the test can read the commands the server
        // passed to it.
        _services = new ServiceCollection().AddLogging()
            .AddDbContextFactory<PelvaZoDbContext>(o => o.UseSqlite($"DataSource={Path.Combine(_folder, "app.db")}"), ServiceLifetime.Singleton)
            .AddSingleton<IHostPlayback>(_player)
            .AddSingleton(new CertificateProvisioner(Path.Combine(_folder, "server.pfx"),
                new FileBackedCertificatePasswordStore(Path.Combine(_folder, "passwords.json")), NullLogger<CertificateProvisioner>.Instance))
            .AddPelvaZoRemoteServer(o => (o.Port, o.TlsMode) = (_port, RemoteServerTlsMode.SelfSigned))
            .BuildServiceProvider();
        // The schema must exist before the token service stores a token in the same database.
        await using (var db = await _services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>().CreateDbContextAsync())
            await db.Database.MigrateAsync();
        _token = (await _services.GetRequiredService<ITokenService>().MintAsync("phone", default)).RawToken;
        // Started last, after the token is stored, so the first request can authenticate.
        await Host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        // The folder is deleted only after the provider is disposed and the pool for its database
        // file is cleared.
        SqlitePool.Clear(Path.Combine(_folder, "app.db"));
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The fingerprint is read when called, so a listener opened after a rotation would pin the
    /// newer certificate.
    /// </summary>
    private Task<HubListener> ListenAsync() => HubListener.StartAsync(new Uri($"https://127.0.0.1:{_port}"), _token, Provisioner.CurrentFingerprint!);

    [Fact]
    public async Task Playback_routes_go_through_the_host_player_and_its_changes_reach_the_hub()
    {
        // This client accepts any server certificate; only the hub listener pins the fingerprint.
        using var http = new HttpClient(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true } })
            { BaseAddress = new Uri($"https://127.0.0.1:{_port}"), DefaultRequestHeaders = { Authorization = new("Bearer", _token) } };
        // The hub is opened before the seek so the change event it triggers is captured.
        await using var hub = await ListenAsync();

        // "playing" is the fixed state TestPlayer puts in every snapshot.
        Assert.Equal("playing", (await http.GetFromJsonAsync<HostPlaybackSnapshotDto>("/api/v1/playback"))!.State);
        var response = await http.PostAsJsonAsync("/api/v1/playback/commands", new HostPlaybackCommandDto("seek", PositionMs: 4000));
        // The response carries the snapshot ExecuteAsync returns after setting the position to
        // 4000, and the seek is the only recorded command.
        Assert.Equal((4000, "seek"), ((await response.Content.ReadFromJsonAsync<HostPlaybackSnapshotDto>())!.PositionMs, Assert.Single(_player.Commands).Command));
        // ExecuteAsync raises Changed, and the hub delivers a snapshot that already has the new
        // position.
        Assert.Equal(4000, (await hub.NextAsync<HostPlaybackSnapshotDto>()).PositionMs);

        // The contract's checks answer 400 before the player is asked; the player's refusal is a 409.
        Assert.Equal((HttpStatusCode.BadRequest, "bad-request"), await LibraryServer.ProblemAsync(await http.PostAsJsonAsync("/api/v1/playback/commands", new HostPlaybackCommandDto("seek"))));
        // TestPlayer throws InvalidOperationException for "next", which the server turns into 409.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsJsonAsync("/api/v1/playback/commands", new HostPlaybackCommandDto("next"))).StatusCode);
        // Neither refused call was recorded: the 400 never reached the player, and "next" throws
        // before Commands.Add.
        Assert.Single(_player.Commands);
    }

    [Fact]
    public async Task Certificate_rotation_serves_and_announces_the_new_fingerprint()
    {
        await using var hub = await ListenAsync();
        var before = Provisioner.CurrentFingerprint;

        await Host.RotateCertificateAsync();

        // The event arrives over the connection opened before the rotation.
        var rotated = await hub.NextAsync<PairingRotatedDto>();
        Assert.NotEqual(before, rotated.NewFingerprint);
        Assert.Equal(Provisioner.CurrentFingerprint, rotated.NewFingerprint);
    }

    [Fact]
    public async Task A_library_scan_beside_the_server_reaches_the_hub_as_scan_progress()
    {
        await using var hub = await ListenAsync();
        using var audio = new GeneratedAudio();
        var file = audio.Make("tone.wav", "-r 8000 -c 1", "synth 0.2 sine 440");
        var fileSystem = new System.IO.Abstractions.FileSystem();
        // The scanner is built outside the server but shares the provider's database factory and
        // event bus, which is how its progress reaches the hub.
        var scanner = new LibraryScanner(_services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>(),
            new TagLibMetadataExtractor(), new FileHashService(fileSystem), fileSystem,
            NullLogger<LibraryScanner>.Instance, _services.GetRequiredService<IDomainEventBus>());

        await scanner.ScanFolderAsync(audio.Folder);

        // Waits for the progress event with one file processed; other progress events stay in the
        // listener.
        Assert.Equal(file, (await hub.NextAsync<LibraryScanProgressDto>(p => p.Processed == 1)).CurrentFile);
    }

    private sealed class TestPlayer : IHostPlayback
    {
        private int _positionMs;

        /// <summary>
        /// Only accepted commands are added; a refused command leaves the list unchanged.
        /// </summary>
        public List<HostPlaybackCommandDto> Commands { get; } = new();

        public event Action? Changed;

        public Task<HostPlaybackSnapshotDto> GetSnapshotAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(new HostPlaybackSnapshotDto(Commands.Count, 1, "playing", _positionMs, 60_000, 0.5, false, "off", "queue", null, null));

        public Task<HostPlaybackSnapshotDto> ExecuteAsync(HostPlaybackCommandDto command, CancellationToken cancellationToken = default)
        {
            if (command.Command == "next") throw new InvalidOperationException("Nothing follows in the queue.");
            Commands.Add(command);
            // A command without a position, such as "next" or "pause", keeps the current one.
            _positionMs = command.PositionMs ?? _positionMs;
            // Raised after the state changes, so a snapshot read in response already shows the new
            // position.
            Changed?.Invoke();
            return GetSnapshotAsync(cancellationToken);
        }
    }
}
