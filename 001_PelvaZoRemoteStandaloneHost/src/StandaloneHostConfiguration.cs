using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace PelvaZo.Remote.StandaloneHost;

// Resolved persistent paths for the standalone host.
internal sealed record StandalonePaths(
    string Database,
    string TokenFile,
    string ArtworkCache,
    string CertPfx,
    string CertPasswords);

// A startup failure the operator can fix by changing arguments or
// configuration, reported without a stack trace.
internal sealed class StandaloneConfigurationException : Exception
{
    // Carries an operator-facing startup message.
    public StandaloneConfigurationException(string message)
        : base(message)
    {
    }
}

// Pure startup configuration for the standalone host.
internal static class StandaloneHostConfiguration
{
    // Maps hyphenated operational switches to configuration keys.
    private static readonly Dictionary<string, string> SwitchMappings = new(StringComparer.Ordinal)
    {
        ["--db"] = "Paths:Database",
        ["--token-file"] = "Paths:TokenFile",
        ["--artwork-cache"] = "Paths:ArtworkCache",
        ["--port"] = "RemoteServer:Port",
        ["--bind"] = "RemoteServer:BindMode",
        ["--tls"] = "RemoteServer:TlsMode",
        ["--public-endpoint"] = "RemoteServer:PublicEndpoint",
        ["--user-cert-path"] = "RemoteServer:UserCertPath",
        ["--ffmpeg-path"] = "RemoteServer:FfmpegPath",
        ["--max-transcodes"] = "RemoteServer:MaxConcurrentTranscodes",
    };

    // Administrative actions. They must be the first argument.
    private static readonly HashSet<string> AdministrativeCommands = new(StringComparer.Ordinal)
    {
        "--version", "-v",
        "--help", "-h",
        "--install-ffmpeg",
        "--update-ffmpeg",
        "--ffmpeg-status",
        "--generate-token",
        "--print-token",
        "--add-device",
        "--list-devices",
        "--revoke-device",
        "--print-fingerprint",
        "--regenerate-cert",
        "--diagnostics",
    };

    // Registers only the mapped operational switches; --db/--token-file/
    // --artwork-cache are CLI aliases for
    // Paths:Database/Paths:TokenFile/Paths:ArtworkCache.
    internal static void AddCommandLine(ConfigurationManager configuration, string[] args)
    {
        var recognized = new List<string>();
        for (var index = 0; index < args.Length; index++)
        {
            // Splitting at the first '=' lets "--port=5734" and "--port 5734" share one lookup;
            // anything after that first '=' stays inside the value.
            var split = args[index].IndexOf('=');
            var key = split < 0 ? args[index] : args[index][..split];
            if (!SwitchMappings.ContainsKey(key))
            {
                continue;
            }

            recognized.Add(args[index]);
            if (split < 0)
            {
                if (index + 1 >= args.Length)
                {
                    // A trailing bare switch with no value is refused here instead of passing an
                    // odd-length list to the provider.
                    throw new StandaloneConfigurationException($"{key} requires a value.");
                }

                // The bare form takes the next argument as its value, even one starting with "--",
                // and skips it so the value is not read as a switch. ValidateArguments rejects
                // that case first when it runs beforehand.
                recognized.Add(args[++index]);
            }
        }

        if (recognized.Count > 0)
        {
            // Only the mapped switches reach the command-line provider; unrecognized arguments
            // never become configuration keys. The mapping table is passed so "--db x" binds to
            // Paths:Database instead of a key named "db".
            configuration.AddCommandLine(recognized.ToArray(), SwitchMappings);
        }
    }

    // Rejects misspelled switches before acting on anything, so no partial
    // action starts when an argument list is wrong. Administrative
    // commands must lead the argument list; --add-device and --revoke-device
    // are followed by one mandatory value.
    internal static void ValidateArguments(string[] args)
    {
        // The two extra options take values but are not mapped, so AddCommandLine never binds them
        // to configuration.
        var valueOptions = SwitchMappings.Keys
            .Concat(new[] { "--user-cert-password", "--known-network" })
            .ToHashSet(StringComparer.Ordinal);
        // Flag switches are accepted bare only.
        var flagOptions = new HashSet<string>(StringComparer.Ordinal)
        {
            "--trust-forwarded-headers",
            "--include-revoked",
        };

        for (var index = 0; index < args.Length; index++)
        {
            var split = args[index].IndexOf('=');
            var key = split < 0 ? args[index] : args[index][..split];

            // Only mapped switches accept "key=value"; administrative commands, flags and the
            // extra value options must be given bare.
            if (split >= 0 && !SwitchMappings.ContainsKey(key))
            {
                throw new StandaloneConfigurationException(
                    $"Argument '{key}' does not support = syntax; pass its value as the next argument.");
            }

            if (AdministrativeCommands.Contains(key))
            {
                if (index != 0)
                {
                    throw new StandaloneConfigurationException(
                        $"Administration command {key} must be the first argument.");
                }

                if (key is "--add-device" or "--revoke-device")
                {
                    // A following argument that starts with "--" counts as a missing value, so
                    // "--add-device --port 1" fails instead of treating "--port" as the device.
                    if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
                    {
                        throw new StandaloneConfigurationException($"{key} requires a value.");
                    }

                    // The value is skipped so it is not checked as an unknown argument.
                    index++;
                }

                continue;
            }

            if (valueOptions.Contains(key))
            {
                if (split < 0)
                {
                    if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
                    {
                        throw new StandaloneConfigurationException($"{key} requires a value.");
                    }

                    index++;
                }

                continue;
            }

            // Whatever is neither administrative, value-taking nor a flag is rejected, including a
            // stray bare value such as "x" in "--db a x".
            if (!flagOptions.Contains(key))
            {
                throw new StandaloneConfigurationException($"Unknown argument '{args[index]}'. Run --help for usage.");
            }
        }
    }

    // Resolves the persistent paths: configured values over the built-in
    // defaults under PELVAZO_DATA_DIR or, failing that, the per-user local
    // application data directory. Every path is fully qualified.
    internal static StandalonePaths ResolvePaths(
        IConfiguration configuration,
        Func<string, string?>? getEnvironmentVariable = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        getEnvironmentVariable ??= Environment.GetEnvironmentVariable;

        var root = getEnvironmentVariable("PELVAZO_DATA_DIR");
        // An unset or whitespace-only PELVAZO_DATA_DIR falls back to the per-user local
        // application data directory.
        if (string.IsNullOrWhiteSpace(root))
        {
            root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelvaZo");
        }

        // A relative root is made absolute against the current directory here, so later paths do
        // not shift if that directory changes.
        root = Path.GetFullPath(root);
        return new StandalonePaths(
            FilePath(configuration["Paths:Database"], Path.Combine(root, "pelvazo.db")),
            FilePath(configuration["Paths:TokenFile"], Path.Combine(root, "remote-server.token")),
            FilePath(configuration["Paths:ArtworkCache"], Path.Combine(root, "artwork")),
            FilePath(configuration["Paths:CertPfx"], Path.Combine(root, "remote-server.pfx")),
            FilePath(configuration["Paths:CertPasswords"], Path.Combine(root, "remote-cert-passwords.json")));
    }

    // Rejects configured persistent paths that collide before anything is
    // created: pairwise-distinct database/token/artwork/certificate
    // locations, none of them a directory where a file belongs and the
    // artwork cache not a file.
    internal static void ValidatePersistentPaths(StandalonePaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // Windows paths are compared case-insensitively, so "C:\\Data\\a.db" and "c:\\data\\A.db"
        // count as the same location; elsewhere case matters.
        var comparer = OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        var entries = new Dictionary<string, string>
        {
            ["database"] = paths.Database,
            ["token file"] = paths.TokenFile,
            ["artwork cache"] = paths.ArtworkCache,
            ["certificate"] = paths.CertPfx,
            ["certificate password store"] = paths.CertPasswords,
        };

        // Only the first colliding group is reported. If three entries share a path, all three
        // keys are joined with " and ".
        var duplicate = entries.GroupBy(item => item.Value, comparer)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new StandaloneConfigurationException(
                $"Persistent paths must be distinct; {string.Join(" and ", duplicate.Select(item => item.Key))} resolve to '{duplicate.Key}'.");
        }

        // Every file-backed entry must not be an existing directory. The artwork cache is the one
        // entry that is a directory, so it is checked the other way below.
        foreach (var entry in entries.Where(item => item.Key != "artwork cache"))
        {
            if (Directory.Exists(entry.Value))
            {
                throw new StandaloneConfigurationException(
                    $"The configured {entry.Key} path is a directory: '{entry.Value}'.");
            }
        }

        if (File.Exists(paths.ArtworkCache))
        {
            throw new StandaloneConfigurationException(
                $"The configured artwork cache path is a file: '{paths.ArtworkCache}'.");
        }
    }

    // Creates the parent directories the database, token file and certificate
    // need, and the artwork cache directory itself.
    internal static void EnsureDirectories(StandalonePaths paths)
    {
        foreach (var file in new[] { paths.Database, paths.TokenFile, paths.CertPfx, paths.CertPasswords })
        {
            var directory = Path.GetDirectoryName(file);
            // A root path has no parent directory, so nothing is created for it.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        // CreateDirectory does nothing if the folder already exists, so repeated startups are
        // fine.
        Directory.CreateDirectory(paths.ArtworkCache);
    }

    // Preserves the legacy development/test shortcut: a non-blank
    // PELVAZO_REMOTE_TOKEN is seeded into the token file when that file
    // does not already exist.
    internal static void SeedLegacyToken(
        StandalonePaths paths,
        Func<string, string?>? getEnvironmentVariable = null)
    {
        getEnvironmentVariable ??= Environment.GetEnvironmentVariable;
        var legacy = getEnvironmentVariable("PELVAZO_REMOTE_TOKEN");
        // An existing token file always wins, so the variable never overwrites a token that was
        // already generated.
        if (string.IsNullOrWhiteSpace(legacy) || File.Exists(paths.TokenFile))
        {
            return;
        }

        // Trimming keeps stray whitespace or a trailing newline from the variable out of the
        // stored token.
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var writer = new StreamWriter(paths.TokenFile, options))
            writer.Write(legacy.Trim());
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            try
            {
                // The file is created owner read/write (0600); the mode is set again in case a file
                // appeared there meanwhile. A failure here leaves it written but does not stop
                // startup.
                File.SetUnixFileMode(paths.TokenFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch
            {
                // Best effort.
            }
        }
    }

    // --diagnostics body: resolved bind/port/TLS mode and persistent paths
    // only; no token, certificate or credential material is included.
    internal static string FormatDiagnostics(IConfiguration configuration, StandalonePaths paths)
    {
        var bind = configuration["RemoteServer:BindMode"] ?? "Loopback";
        var tls = configuration["RemoteServer:TlsMode"];
        if (string.IsNullOrWhiteSpace(tls))
        {
            // An unset TLS mode is shown as SelfSigned for Lan binding and None otherwise; the
            // default bind value is Loopback.
            tls = string.Equals(bind, "Lan", StringComparison.OrdinalIgnoreCase) ? "SelfSigned" : "None";
        }

        var lines = new StringBuilder();
        lines.AppendLine($"enabled={ParseBool(configuration["RemoteServer:Enabled"])}");
        lines.AppendLine($"bind={bind}");
        // An unset port is shown as 5734.
        lines.AppendLine($"port={configuration["RemoteServer:Port"] ?? "5734"}");
        lines.AppendLine($"tls={tls}");
        lines.AppendLine($"database={paths.Database}");
        lines.AppendLine($"token-file={paths.TokenFile}");
        lines.AppendLine($"artwork-cache={paths.ArtworkCache}");
        lines.AppendLine($"certificate={paths.CertPfx}");
        // Only this placeholder line appears; token, certificate password and credential values
        // are never read.
        lines.Append("secrets=<redacted>");
        return lines.ToString();
    }

    // Anything that does not parse as true stays off.
    private static bool ParseBool(string? value) => bool.TryParse(value, out var parsed) && parsed;

    private static string FilePath(string? configured, string fallback)
    {
        // A blank configured value uses the default under the data root; relative configured
        // values resolve against the current directory.
        var value = string.IsNullOrWhiteSpace(configured) ? fallback : configured;
        try
        {
            return Path.GetFullPath(value);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new StandaloneConfigurationException($"Invalid persistent path '{value}': {exception.Message}");
        }
    }
}
