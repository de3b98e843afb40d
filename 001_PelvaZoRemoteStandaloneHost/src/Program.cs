/*
 * Runs a headless remote streaming server, or runs one maintenance command and exits with a status
 * code. Arguments are handled in three stages. Commands that need no configuration (version, help,
 * FFmpeg install and status) come first. Next, configuration is built from PELVAZO_ environment
 * variables overlaid by command-line values and resolved into persistent paths. Last come the
 * commands that need those paths (diagnostics, tokens, devices, certificates). Database commands
 * migrate the SQLite file through a short-lived service provider and use TokenService on it.
 * Server mode registers the service graph, migrates once more after the host is built, and runs
 * until shutdown.
 */
using System.Security.Cryptography;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Remote.Server.Internal;
using PelvaZo.Remote.Server.Tls;
using PelvaZo.Remote.Server.Transcoding;
using PelvaZo.Services.LibraryBrowsing;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.Services.MetadataEnrichment;
using PelvaZo.Services.Playback;
using PelvaZo.Services.Playlists;
using PelvaZo.Services.SimilarityEngine;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelvaZo.Remote.Server.Security;

namespace PelvaZo.Remote.StandaloneHost;

public static class Program
{
    /// <summary>
    /// Converts failures into exit codes: 2 for a configuration error, 130 for cancellation, 1 for
    /// any other exception. Otherwise it returns whatever code RunAsync produced. The specific
    /// catch clauses come before the general one, so those two exception types keep their own
    /// codes.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        try
        {
            return await RunAsync(args).ConfigureAwait(false);
        }
        catch (StandaloneConfigurationException exception)
        {
            Console.Error.WriteLine($"Configuration error: {exception.Message}");
            return 2;
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("Operation canceled.");
            return 130;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"Startup failed: {exception.Message}");
            return 1;
        }
    }

    internal static async Task<int> RunAsync(string[] args)
    {
        // Validation runs before any command is recognized, so a malformed argument list fails
        // even when it starts with --version or --help.
        StandaloneHostConfiguration.ValidateArguments(args);
        // These commands are handled before the host builder and path resolution exist, so they
        // work without a usable data directory. Only args[0] is examined, so a command must be the
        // first argument.
        if (args.Length > 0)
        {
            switch (args[0])
            {
                case "--version" or "-v":
                    // An assembly with no version number prints 0.0.0.
                    Console.WriteLine(typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0");
                    return 0;
                case "--help" or "-h":
                    PrintHelp();
                    return 0;
                case "--install-ffmpeg" or "--update-ffmpeg":
                    return await InstallFfmpegAsync().ConfigureAwait(false);
                case "--ffmpeg-status":
                    return PrintFfmpegStatus();
            }
        }

        // Args is left empty so the builder never parses the raw arguments itself; they are added
        // at 81 through StandaloneHostConfiguration, after the PELVAZO_ environment variables,
        // so a command-line value wins over an environment value with the same key.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = [],
            ContentRootPath = AppContext.BaseDirectory,
        });

        // With a prefix, only variables starting with PELVAZO_ are read, and the prefix is
        // stripped from the key. A double underscore maps to a section separator, so
        // PELVAZO_RemoteServer__Port becomes RemoteServer:Port.
        builder.Configuration.AddEnvironmentVariables("PELVAZO_");
        StandaloneHostConfiguration.AddCommandLine(builder.Configuration, args);
        // Paths are resolved and validated before --diagnostics runs, so the diagnostics show the
        // effective paths. Directories are only created after that command returns, so diagnostics
        // leave the disk untouched.
        var paths = StandaloneHostConfiguration.ResolvePaths(builder.Configuration);
        StandaloneHostConfiguration.ValidatePersistentPaths(paths);

        if (args.Length > 0 && args[0] == "--diagnostics")
        {
            Console.WriteLine(StandaloneHostConfiguration.FormatDiagnostics(builder.Configuration, paths));
            return 0;
        }

        // Directories exist and the legacy token is seeded before any path-dependent command, so
        // --print-token and the token commands see the seeded state.
        StandaloneHostConfiguration.EnsureDirectories(paths);
        StandaloneHostConfiguration.SeedLegacyToken(paths);

        if (args.Length > 0)
        {
            switch (args[0])
            {
                case "--generate-token":
                    // First-pass compat alias: create a fresh legacy token.
                    await EnsureDbReadyAsync(paths.Database).ConfigureAwait(false);
                    // The device is minted under the fixed name "legacy", and only the raw token
                    // is printed so scripts can capture it directly.
                    var legacy = await MintDeviceTokenAsync(paths.Database, "legacy").ConfigureAwait(false);
                    Console.WriteLine(legacy.RawToken);
                    return 0;
                case "--print-token":
                    await PrintTokenAsync(paths.TokenFile).ConfigureAwait(false);
                    return 0;
                case "--add-device":
                    // The device name must be the second argument. A missing, empty or whitespace
                    // name returns 2 before anything is written to the database.
                    if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
                    {
                        Console.Error.WriteLine("--add-device requires a device name.");
                        return 2;
                    }
                    // The public endpoint is checked before migration and minting, so a rejected
                    // endpoint leaves no new token behind.
                    if (!RemotePairingEndpoint.IsValidPublicEndpoint(builder.Configuration["RemoteServer:PublicEndpoint"]))
                    {
                        Console.Error.WriteLine("Public endpoint must be an HTTPS origin with no credentials, path, query, or fragment.");
                        return 2;
                    }
                    await EnsureDbReadyAsync(paths.Database).ConfigureAwait(false);
                    var minted = await MintDeviceTokenAsync(paths.Database, args[1]).ConfigureAwait(false);
                    // The defaults Loopback and 5734 match the help text and the values the
                    // startup log falls back to. A missing or non-numeric port also yields 5734.
                    var bindMode = builder.Configuration["RemoteServer:BindMode"] ?? "Loopback";
                    var port = int.TryParse(builder.Configuration["RemoteServer:Port"], out var configuredPort)
                        ? configuredPort : 5734;
                    // An explicitly configured TLS mode wins. Otherwise a Lan bind
                    // (case-insensitive) implies SelfSigned and anything else implies None. For
                    // example, --bind lan with no --tls gives SelfSigned and an https endpoint.
                    var tlsMode = RemoteServerPreferences.ParseTlsMode(builder.Configuration["RemoteServer:TlsMode"]) ??
                                  (string.Equals(bindMode, "Lan", StringComparison.OrdinalIgnoreCase)
                                      ? Remote.Server.RemoteServerTlsMode.SelfSigned
                                      : Remote.Server.RemoteServerTlsMode.None);
                    string? endpointFpHex = null;
                    // Only the self-signed mode reads a fingerprint here, and the certificate is
                    // loaded or minted on demand. In other modes the fingerprint stays null until
                    // Resolve returns.
                    if (tlsMode == Remote.Server.RemoteServerTlsMode.SelfSigned)
                    {
                        using var provisioner = BuildProvisioner(paths);
                        var cert = await provisioner.EnsureLoadedAsync().ConfigureAwait(false);
                        endpointFpHex = CertificateProvisioner.FormatFingerprint(cert);
                    }

                    // Lan binds advertise the machine name and other binds advertise 127.0.0.1.
                    // Resolve receives the configured public endpoint together with this default
                    // endpoint and fingerprint, and returns the pair that goes into the blob.
                    var endpoint = BuildDefaultEndpoint(bindMode, port, tlsMode);
                    (endpoint, endpointFpHex) = RemotePairingEndpoint.Resolve(
                        builder.Configuration["RemoteServer:PublicEndpoint"],
                        endpoint,
                        endpointFpHex);
                    // The blob carries the endpoint, this machine's name, the device name, the raw
                    // token and the fingerprint, so a client can pair from the one encoded string.
                    var blob = new PairingBlob(
                        1,
                        endpoint,
                        Environment.MachineName,
                        minted.Name,
                        minted.RawToken,
                        endpointFpHex);
                    // Each result goes to stdout as a key=value line. The once-only warning goes
                    // to stderr, so stdout holds only those lines.
                    Console.WriteLine($"id={minted.Id}");
                    Console.WriteLine($"name={minted.Name}");
                    Console.WriteLine($"token={minted.RawToken}");
                    if (endpointFpHex is not null) Console.WriteLine($"cert-fingerprint={endpointFpHex}");
                    Console.WriteLine($"pairing-blob={blob.Encode()}");
                    Console.Error.WriteLine("NOTE: The token above is shown only once. Save the pairing blob now.");
                    return 0;
                case "--list-devices":
                    // --include-revoked is matched anywhere in the argument list, not only in
                    // second position.
                    var includeRevoked = args.Contains("--include-revoked");
                    await EnsureDbReadyAsync(paths.Database).ConfigureAwait(false);
                    await ListDevicesAsync(paths.Database, includeRevoked).ConfigureAwait(false);
                    return 0;
                case "--revoke-device":
                    // The device id is parsed into the existing port local, which this branch then
                    // uses as the id. An unknown id returns 3, separate from the 2 used for bad
                    // input.
                    if (args.Length < 2 || !int.TryParse(args[1], out port))
                    {
                        Console.Error.WriteLine("--revoke-device requires a numeric device id.");
                        return 2;
                    }
                    await EnsureDbReadyAsync(paths.Database).ConfigureAwait(false);
                    var revoked = await RevokeDeviceAsync(paths.Database, port).ConfigureAwait(false);
                    if (!revoked) { Console.Error.WriteLine($"No device with id={port}."); return 3; }
                    Console.WriteLine($"Revoked device id={port}.");
                    return 0;
                case "--print-fingerprint":
                    // The using block disposes the provisioner as soon as the fingerprint is
                    // printed.
                    using (var provisioner = BuildProvisioner(paths))
                    {
                        var cert = await provisioner.EnsureLoadedAsync().ConfigureAwait(false);
                        Console.WriteLine(CertificateProvisioner.FormatFingerprint(cert));
                    }
                    return 0;
                case "--regenerate-cert":
                    using (var provisioner = BuildProvisioner(paths))
                    {
                        // The current certificate is loaded before RegenerateAsync replaces it.
                        // Only the new fingerprint is printed.
                        _ = await provisioner.EnsureLoadedAsync().ConfigureAwait(false);
                        var cert = await provisioner.RegenerateAsync().ConfigureAwait(false);
                        Console.WriteLine("Regenerated. New fingerprint:");
                        Console.WriteLine(CertificateProvisioner.FormatFingerprint(cert));
                    }
                    return 0;
            }
        }

        // The environment variable takes precedence over --user-cert-password, which the help text
        // recommends because the variable stays out of shell history.
        var certPassword = Environment.GetEnvironmentVariable("PELVAZO_USER_CERT_PASSWORD") ??
                           TryGetArg(args, "--user-cert-password");

        // Parse advanced knobs BEFORE we build the host so we can apply them to
        // the same DI container.
        var trustForwarded = args.Contains("--trust-forwarded-headers");
        // Every --known-network value is collected, in order, and replaces the option's list only
        // when at least one is given.
        var knownNetworks = CollectRepeated(args, "--known-network");

        // The factory is a singleton so the singleton services below can depend on it. Each
        // context it creates opens the same SQLite file.
        builder.Services.AddDbContextFactory<PelvaZoDbContext>(
            o => o.UseSqlite($"DataSource={paths.Database}"),
            ServiceLifetime.Singleton);

        builder.Services.AddSingleton<ITagNormalizationService, TagNormalizationService>();
        builder.Services.AddSingleton<SeedProfileBuilder>();
        builder.Services.AddSingleton<SimilarityCalculator>();
        builder.Services.AddSingleton<IShuffleStrategy, CryptoShuffleStrategy>();
        builder.Services.AddSingleton<IQueueService, QueueService>();
        builder.Services.AddSingleton<IAiPlaylistCurationService, AiPlaylistCurationService>();
        builder.Services.AddSingleton<IPlaylistGeneratorService, PlaylistGeneratorService>();
        // AddHttpClient is chained here so the HTTP client factory is registered alongside the
        // Ollama curation provider.
        builder.Services.AddSingleton<IPlaylistService, PlaylistService>().AddHttpClient()
            .AddSingleton<Services.Playlists.AiProviders.IPlaylistCurationProvider, Services.Playlists.AiProviders.OllamaPlaylistCurationProvider>();
        builder.Services.AddSingleton<ILocalArtworkResolver, LocalArtworkResolver>();
        builder.Services.AddSingleton<ISemanticTrackSearchService, SemanticTrackSearchService>();
        builder.Services.AddSingleton<ILibraryBrowseService, LibraryBrowseService>();
        builder.Services.AddFavoritesExportServices();

        // Override relevant tokens so paths persist in the data directory.
        builder.Services.AddSingleton<ISecureTokenStore>(_ => new FileBackedSecureTokenStore(paths.TokenFile));
        builder.Services.AddSingleton<ICertificatePasswordStore>(
            _ => new FileBackedCertificatePasswordStore(paths.CertPasswords));

        // The provisioner takes its passwords from the DI-registered store, so it reads the same
        // file that the user-cert password is written to below.
        builder.Services.AddSingleton<CertificateProvisioner>(sp => new CertificateProvisioner(
            paths.CertPfx,
            sp.GetRequiredService<ICertificatePasswordStore>(),
            sp.GetRequiredService<ILoggerFactory>().CreateLogger<CertificateProvisioner>()));

        // Options are changed only when a flag is present, so the server's defaults stay in place
        // otherwise.
        builder.Services.AddPelvaZoRemoteServer(o =>
        {
            if (trustForwarded) o.TrustForwardedHeaders = true;
            if (knownNetworks.Count > 0) o.ForwardedHeadersKnownNetworks = knownNetworks;
        });
        // The TLS mode binds in the spellings --add-device reads and the help names ("user-cert").
        if (RemoteServerPreferences.ParseTlsMode(builder.Configuration["RemoteServer:TlsMode"]) is { } tls)
            builder.Configuration["RemoteServer:TlsMode"] = tls.ToString();
        // Binding happens after the TLS value is normalized, so the options see the canonical enum
        // name.
        builder.Services.BindRemoteServerConfiguration(builder.Configuration.GetSection("RemoteServer"));

        // The password is persisted under the key "user-cert" before the host is built.
        // PostConfigure fills UserCertPasswordRef only when configuration left it empty, so an
        // explicitly configured reference wins.
        if (!string.IsNullOrWhiteSpace(certPassword))
        {
            var pwStore = new FileBackedCertificatePasswordStore(paths.CertPasswords);
            await pwStore.SetAsync("user-cert", certPassword).ConfigureAwait(false);
            builder.Services.PostConfigure<RemoteServerOptions>(o =>
            {
                if (string.IsNullOrWhiteSpace(o.UserCertPasswordRef)) o.UserCertPasswordRef = "user-cert";
            });
        }

        var host = builder.Build();
        // Migrations are applied before RunAsync, so the server starts on the current schema. The
        // scope and context are disposed right after.
        using (var scope = host.Services.CreateScope())
        {
            await using var db = await scope.ServiceProvider
                .GetRequiredService<IDbContextFactory<PelvaZoDbContext>>()
                .CreateDbContextAsync().ConfigureAwait(false);
            await db.Database.MigrateAsync().ConfigureAwait(false);
        }

        var logger = host.Services.GetRequiredService<ILogger<object>>();
        // The fallback strings here are used only for this log line. They do not affect how the
        // server is configured.
        logger.LogInformation(
            "PelvaZo standalone remote host starting. DB={Db} TokenFile={Tok} Bind={Bind} Port={Port} TLS={Tls}",
            paths.Database, paths.TokenFile,
            builder.Configuration["RemoteServer:BindMode"] ?? "Loopback",
            builder.Configuration["RemoteServer:Port"] ?? "5734",
            builder.Configuration["RemoteServer:TlsMode"] ?? "automatic");

        // RunAsync returns when the host shuts down, and the process then exits with 0.
        await host.RunAsync().ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// Prints whatever GetOrCreateAsync returns for the data-directory token file, which was seeded
    /// earlier in RunAsync.
    /// </summary>
    private static async Task PrintTokenAsync(string path)
    {
        var store = new FileBackedSecureTokenStore(path);
        var token = await store.GetOrCreateAsync().ConfigureAwait(false);
        Console.WriteLine(token);
    }

    /// <summary>
    /// Ctrl+C is turned into cancellation of the install. Setting Cancel = true keeps the process
    /// alive so the install can unwind. The handler is removed in finally so later key presses
    /// behave normally.
    /// </summary>
    private static async Task<int> InstallFfmpegAsync()
    {
        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler cancelHandler = (_, eventArgs) =>
        {
            eventArgs.Cancel = true;
            cancellation.Cancel();
        };
        Console.CancelKeyPress += cancelHandler;

        try
        {
            using var provisioner = FfmpegProvisioner.CreateDefault();
            var result = await provisioner.InstallAsync(
                progress: new ConsoleInstallProgress(),
                cancellationToken: cancellation.Token).ConfigureAwait(false);
            Console.WriteLine($"FFmpeg {result.Version} installed for {result.RuntimeIdentifier}.");
            Console.WriteLine($"executable={result.ExecutablePath}");
            Console.WriteLine($"license={result.LicensePath}");
            return 0;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            Console.Error.WriteLine(
                "FFmpeg installation canceled; the previous installation was preserved.");
            return 130;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"FFmpeg installation failed: {exception.Message}");
            return 1;
        }
        finally
        {
            Console.CancelKeyPress -= cancelHandler;
        }
    }

    /// <summary>
    /// Maps the managed FFmpeg state to an exit code: 0 verified, 3 not installed (message on
    /// stdout), 4 corrupt (message and repair hint on stderr), 1 for any other state.
    /// </summary>
    private static int PrintFfmpegStatus()
    {
        var status = FfmpegManagedPaths.GetDefaultStatus();
        switch (status.State)
        {
            case FfmpegInstallationState.Verified:
                Console.WriteLine($"FFmpeg {status.Version} is verified.");
                Console.WriteLine($"executable={status.ExecutablePath}");
                Console.WriteLine($"license={status.LicensePath}");
                return 0;

            case FfmpegInstallationState.NotInstalled:
                Console.WriteLine(status.Message);
                return 3;

            case FfmpegInstallationState.Corrupt:
                Console.Error.WriteLine(status.Message);
                Console.Error.WriteLine("Run --update-ffmpeg to repair the managed installation.");
                return 4;

            default:
                Console.Error.WriteLine(status.Message);
                return 1;
        }
    }

    /// <summary>
    /// Builds a throwaway provider, migrates through one context, then disposes both. Every
    /// database command calls this before touching tokens.
    /// </summary>
    private static async Task EnsureDbReadyAsync(string dbPath)
    {
        await using var sp = BuildDbScope(dbPath);
        var factory = sp.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>();
        await using var db = await factory.CreateDbContextAsync();
        await db.Database.MigrateAsync();
    }

    /// <summary>Mint a new device token via the same TokenService the server uses.</summary>
    private static async Task<MintedToken> MintDeviceTokenAsync(string dbPath, string deviceName)
    {
        // Each helper builds its own provider and disposes it on return. NullLogger keeps
        // TokenService log output out of the console results.
        await using var sp = BuildDbScope(dbPath);
        var factory = sp.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>();
        var tokens = new TokenService(factory,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<TokenService>.Instance);
        return await tokens.MintAsync(deviceName);
    }

    private static async Task ListDevicesAsync(string dbPath, bool includeRevoked)
    {
        await using var sp = BuildDbScope(dbPath);
        var factory = sp.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>();
        var tokens = new TokenService(factory,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<TokenService>.Instance);
        var rows = await tokens.ListAsync(includeRevoked);
        // The column widths match the row format below, so headers line up with the values. Names
        // are cut to 32 characters to keep the columns aligned.
        Console.WriteLine($"{"id",4}  {"name",-32}  {"created",-20}  {"last used",-20}  {"status"}");
        Console.WriteLine(new string('-', 100));
        foreach (var r in rows)
        {
            // Revoked rows show the revocation time in the universal "u" format. Rows never used
            // show "-" in the last-used column.
            var status = r.RevokedAt is null ? "active" : $"revoked@{r.RevokedAt:u}";
            var last = r.LastUsedAt?.ToString("u") ?? "-";
            Console.WriteLine($"{r.Id,4}  {Trim(r.Name,32),-32}  {r.CreatedAt:u}  {last,-20}  {status}");
        }
    }

    private static async Task<bool> RevokeDeviceAsync(string dbPath, int id)
    {
        await using var sp = BuildDbScope(dbPath);
        var factory = sp.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>();
        var tokens = new TokenService(factory,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<TokenService>.Instance);
        return await tokens.RevokeAsync(id);
    }

    /// <summary>
    /// Each call returns a new provider holding only logging and the SQLite context factory,
    /// independent of the host's container. The caller owns it and disposes it.
    /// </summary>
    private static ServiceProvider BuildDbScope(string dbPath)
    {
        var sc = new ServiceCollection();
        sc.AddLogging();
        sc.AddDbContextFactory<PelvaZoDbContext>(o => o.UseSqlite($"DataSource={dbPath}"), ServiceLifetime.Singleton);
        return sc.BuildServiceProvider();
    }

    private static string BuildDefaultEndpoint(string bindMode, int port, Remote.Server.RemoteServerTlsMode tlsMode)
    {
        var host = string.Equals(bindMode, "Lan", StringComparison.OrdinalIgnoreCase)
            ? Environment.MachineName
            : "127.0.0.1";
        var scheme = tlsMode == Remote.Server.RemoteServerTlsMode.None ? "http" : "https";
        return $"{scheme}://{host}:{port}";
    }

    /// <summary>
    /// A 40-character name with max 32 becomes its first 31 characters plus "…", exactly 32
    /// characters. max must be at least 1 for the slice to be valid.
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    /// <summary>
    /// Builds a provisioner for CLI commands on the same PFX and password files the server
    /// registration uses, with logging suppressed.
    /// </summary>
    private static CertificateProvisioner BuildProvisioner(StandalonePaths paths)
    {
        var passwords = new FileBackedCertificatePasswordStore(paths.CertPasswords);
        return new CertificateProvisioner(paths.CertPfx, passwords,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<CertificateProvisioner>.Instance);
    }

    /// <summary>
    /// The loop stops before the last element, so a flag at the very end with no value returns
    /// null. When a flag repeats, the first occurrence wins.
    /// </summary>
    private static string? TryGetArg(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == name) return args[i + 1];
        return null;
    }

    /// <summary>
    /// Every occurrence that has a following value is kept, in argument order. Two --known-network
    /// flags yield two entries, and a trailing flag with no value is ignored.
    /// </summary>
    private static List<string> CollectRepeated(string[] args, string name)
    {
        var list = new List<string>();
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == name) list.Add(args[i + 1]);
        return list;
    }

    private static void PrintHelp()
    {
        Console.WriteLine("""
            pelvazo-remote — headless PelvaZo remote streaming server

            Usage:
              pelvazo-remote [options]

            Options:
              --db <path>              SQLite database path (default: <data>/pelvazo.db)
              --token-file <path>      Bearer-token file (default: <data>/remote-server.token)
              --artwork-cache <path>   Artwork cache root
              --port <number>          Bind port (default 5734)
              --bind <Loopback|Lan>    Bind mode (default Loopback)
              --tls <None|SelfSigned|UserCert>
                                        TLS mode (default SelfSigned for Lan, None for Loopback)
              --user-cert-path <pfx>   PKCS#12 path when --tls user-cert
              --ffmpeg-path <path>     Explicit FFmpeg executable (otherwise PATH is searched)
              --max-transcodes <count> Concurrent AAC streams (default 4)
              --install-ffmpeg         Download and verify the pinned FFmpeg release, then exit
              --update-ffmpeg          Reinstall/update the pinned FFmpeg release, then exit
              --ffmpeg-status          Print managed FFmpeg installation status, then exit
              --diagnostics            Print effective non-secret configuration, then exit
              --user-cert-password <p> User-cert password (prefer env PELVAZO_USER_CERT_PASSWORD)
              --trust-forwarded-headers
                                        Honor X-Forwarded-* from exact trusted proxy IPs
              --known-network <cidr>   Repeatable: trusted proxy IP (/32 or /128 for LAN bind)
              --public-endpoint <url>  Client-facing HTTPS origin in new pairing blobs
              --print-fingerprint      Load/mint cert, print SHA-256 fingerprint, exit
              --regenerate-cert        Mint a new self-signed cert; prints new fingerprint
              --generate-token         Alias for "--add-device legacy"; prints the raw token only
              --print-token            Print the legacy token file contents (first-pass compat)
              --add-device <name>      Mint a per-device token + pairing blob; prints once
              --list-devices [--include-revoked]
                                        Print the device token table
              --revoke-device <id>     Revoke the device with the given id
              --version                Print version and exit
              --help                   Print this help and exit

            Environment:
              PELVAZO_DATA_DIR            Overrides the data directory root
              PELVAZO_REMOTE_TOKEN        Seeds the token file on first run if absent
              PELVAZO_USER_CERT_PASSWORD  User-cert PFX password (kept out of shell history)
              PELVAZO_*                   Overrides any matching config key
            """);
    }

    /// <summary>
    /// Throttles installer progress. It prints when the stage changes, or when at least 4 MiB have
    /// arrived since the last printed line. Output goes to stderr so the result lines on stdout
    /// stay clean.
    /// </summary>
    private sealed class ConsoleInstallProgress : IProgress<FfmpegInstallProgress>
    {
        private string? _lastStage;
        private long _lastReportedBytes;

        public void Report(FfmpegInstallProgress value)
        {
            // _lastStage starts null, so the first report with a non-null stage always prints. For
            // example, reports at 3 MiB then 7.5 MiB in one stage differ by 4.5 MiB, so the second
            // one prints.
            var shouldPrint = value.Stage != _lastStage ||
                value.BytesReceived - _lastReportedBytes >= 4 * 1024 * 1024;
            if (!shouldPrint) return;
            _lastStage = value.Stage;
            _lastReportedBytes = value.BytesReceived;
            // Sizes appear only when the total is known and positive. For example, 7.5 MiB of a 60
            // MiB download prints " 7.5/60.0 MiB" after the stage name.
            var size = value.TotalBytes is { } total && total > 0
                ? $" {value.BytesReceived / 1024d / 1024d:F1}/{total / 1024d / 1024d:F1} MiB"
                : string.Empty;
            Console.Error.WriteLine($"{value.Stage}{size}");
        }
    }
}
