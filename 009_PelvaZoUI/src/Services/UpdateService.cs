/*
 * Asks a remote update API whether a newer build exists and returns the answer as an
 * UpdateCheckResult. CheckForUpdatesAsync reads the running assembly's version and checks that it
 * has semantic-version shape. It then builds a request from constants and environment overrides
 * and posts it as JSON through a named client from the factory. The reply is copied into the
 * result, with relative links resolved against the same base URL used for the request. The listed
 * network, JSON and URI exceptions become results with UpdateAvailable false and ErrorMessage set;
 * other exception types reach the caller.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;

namespace PelvaZo.UI.Services;

public class UpdateService : IUpdateService
{
    /// <summary>
    /// JSON body of the check request; PostAsJsonAsync uses web defaults, so these properties are
    /// sent in camelCase, and CheckForUpdatesAsync overwrites every initializer default.
    /// </summary>
    private sealed class UpdateCheckRequest
    {
        public string Product { get; init; } = string.Empty;
        public string CurrentVersion { get; init; } = string.Empty;
        public string Channel { get; init; } = "stable";
        public string Platform { get; init; } = "win-x64";
        public string InstallKind { get; init; } = "installer";
    }

    /// <summary>
    /// Shape of the server's reply, bound through this positional constructor; ReadFromJsonAsync
    /// matches property names case-insensitively under its web defaults.
    /// </summary>
    private sealed record UpdateCheckResponse(
        bool UpdateAvailable,
        string CurrentVersion,
        string LatestVersion,
        string Channel,
        bool IsMandatory,
        string? MinimumSupportedVersion,
        string? ReleasePageUrl,
        string? DownloadUrl,
        DateTimeOffset PublishedAtUtc,
        string Message);

    /// <summary>
    /// Major.minor.patch with optional dot-separated pre-release identifiers; build metadata after
    /// '+' is not kept.
    /// </summary>
    private readonly record struct SemanticVersion(int Major, int Minor, int Patch, IReadOnlyList<string> PreReleaseIdentifiers)
    {
        /// <summary>
        /// Example: "1.4.2-beta.1+abc" loses "+abc", splits at the first '-' into core "1.4.2" and
        /// pre-release "beta.1", giving (1, 4, 2, ["beta", "1"]); "1.4" fails because the core
        /// needs exactly three parts.
        /// </summary>
        public static bool TryParse(string value, out SemanticVersion version)
        {
            version = default;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var trimmed = value.Trim();
            var buildSeparator = trimmed.IndexOf('+');
            if (buildSeparator >= 0)
                trimmed = trimmed[..buildSeparator];

            // Only the first '-' splits, so later hyphens stay inside the pre-release part.
            var preReleaseSeparator = trimmed.IndexOf('-');
            var core = preReleaseSeparator >= 0 ? trimmed[..preReleaseSeparator] : trimmed;
            var preRelease = preReleaseSeparator >= 0 ? trimmed[(preReleaseSeparator + 1)..] : null;

            var parts = core.Split('.');
            if (parts.Length != 3 ||
                !int.TryParse(parts[0], out var major) ||
                !int.TryParse(parts[1], out var minor) ||
                !int.TryParse(parts[2], out var patch))
            {
                return false;
            }

            var preReleaseIdentifiers = Array.Empty<string>();
            // A trailing '-' with nothing after it, as in "1.4.2-", leaves a blank pre-release and
            // is accepted with no identifiers.
            if (!string.IsNullOrWhiteSpace(preRelease))
            {
                preReleaseIdentifiers = preRelease.Split('.', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                // Segments are trimmed and empty ones dropped, so "1.4.2-." yields no identifiers
                // and is rejected.
                if (preReleaseIdentifiers.Length == 0 || preReleaseIdentifiers.Any(identifier => identifier.Length == 0))
                    return false;
            }

            version = new SemanticVersion(major, minor, patch, preReleaseIdentifiers);
            return true;
        }
    }

    private const string ProductName = "PelvaZo";
    private const string DefaultUpdateApiBaseUrl = "https://updates.example/";
    private const string DefaultChannel = "stable";
    private const string DefaultPlatform = "win-x64";
    private const string DefaultInstallKind = "installer";
    private readonly IHttpClientFactory _httpClientFactory;

    public UpdateService(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        // Read before the try so every error result can still report the local version.
        var currentVersion = GetCurrentVersion();
        try
        {
            // Only the shape is checked; the parsed value is discarded.
            if (!SemanticVersion.TryParse(currentVersion, out _))
            {
                return new UpdateCheckResult(false, currentVersion, null, null, null, null, false, null, "Could not parse the current application version as a semantic version.");
            }

            var httpClient = _httpClientFactory.CreateClient("PelvaZoUpdateApi");
            // Relative paths resolve against this base, so a configured base needs a trailing '/'
            // for "api/updates/check" to be appended rather than replacing the base's last path
            // segment.
            httpClient.BaseAddress = new Uri(GetUpdateApiBaseUrl(), UriKind.Absolute);

            var request = new UpdateCheckRequest
            {
                Product = ProductName,
                CurrentVersion = currentVersion,
                Channel = GetUpdateChannel(),
                Platform = GetUpdatePlatform(),
                InstallKind = GetInstallKind()
            };

            var response = await httpClient.PostAsJsonAsync("api/updates/check", request);
            // A non-success status becomes an error such as "HTTP 503" and the body is not read.
            if (!response.IsSuccessStatusCode)
            {
                return new UpdateCheckResult(false, currentVersion, null, null, null, null, false, null, $"HTTP {(int)response.StatusCode}");
            }

            var payload = await response.Content.ReadFromJsonAsync<UpdateCheckResponse>();
            // A JSON null body deserializes to null rather than throwing.
            if (payload is null)
            {
                return new UpdateCheckResult(false, currentVersion, null, null, null, null, false, null, "The update service returned an empty response.");
            }

            // CurrentVersion here is the server's value, not the local one; a blank minimum
            // supported version becomes null, and ErrorMessage stays null on success.
            return new UpdateCheckResult(
                payload.UpdateAvailable,
                payload.CurrentVersion,
                payload.LatestVersion,
                ToAbsoluteUrl(payload.ReleasePageUrl),
                ToAbsoluteUrl(payload.DownloadUrl),
                payload.Message,
                payload.IsMandatory,
                string.IsNullOrWhiteSpace(payload.MinimumSupportedVersion) ? null : payload.MinimumSupportedVersion,
                null);
        }
        catch (HttpRequestException ex)
        {
            return new UpdateCheckResult(false, currentVersion, null, null, null, null, false, null, ex.Message);
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its timeout as TaskCanceledException, so this case is described
            // as a timeout.
            return new UpdateCheckResult(false, currentVersion, null, null, null, null, false, null, "The update check timed out.");
        }
        catch (JsonException ex)
        {
            return new UpdateCheckResult(false, currentVersion, null, null, null, null, false, null, ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return new UpdateCheckResult(false, currentVersion, null, null, null, null, false, null, ex.Message);
        }
        catch (UriFormatException ex)
        {
            // Raised by new Uri for a malformed base URL, whether read here or inside
            // ToAbsoluteUrl.
            return new UpdateCheckResult(false, currentVersion, null, null, null, null, false, null, ex.Message);
        }
    }

    private static string GetCurrentVersion()
    {
        // The entry assembly can be null, for example when called from unmanaged code, so the
        // executing assembly is the fallback.
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Drops build metadata, so "2.1.0+sha" gives "2.1.0"; without an informational version
        // attribute the result is "0.0.0".
        return informationalVersion?.Split('+')[0] ?? "0.0.0";
    }

    private static string GetUpdateApiBaseUrl()
    {
        // A set value is trimmed, and an unset or blank one falls back to the default; the three
        // getters below follow the same rule.
        var configured = Environment.GetEnvironmentVariable("PELVAZO_UPDATE_API_BASE_URL")?.Trim();
        return string.IsNullOrWhiteSpace(configured) ? DefaultUpdateApiBaseUrl : configured;
    }

    private static string GetUpdateChannel()
    {
        var configured = Environment.GetEnvironmentVariable("PELVAZO_UPDATE_CHANNEL")?.Trim();
        return string.IsNullOrWhiteSpace(configured) ? DefaultChannel : configured;
    }

    private static string GetUpdatePlatform()
    {
        var configured = Environment.GetEnvironmentVariable("PELVAZO_UPDATE_PLATFORM")?.Trim();
        return string.IsNullOrWhiteSpace(configured) ? DefaultPlatform : configured;
    }

    private static string GetInstallKind()
    {
        var configured = Environment.GetEnvironmentVariable("PELVAZO_UPDATE_INSTALL_KIND")?.Trim();
        return string.IsNullOrWhiteSpace(configured) ? DefaultInstallKind : configured;
    }

    /// <summary>
    /// Blank becomes null and an absolute URL is returned in Uri's string form; anything else is
    /// resolved against the update API base, so "files/setup.exe" becomes that base followed by the
    /// path.
    /// </summary>
    private static string? ToAbsoluteUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (Uri.TryCreate(value, UriKind.Absolute, out var absoluteUri))
        {
            return absoluteUri.ToString();
        }

        // A value that cannot form a URI throws UriFormatException here, which
        // CheckForUpdatesAsync turns into an error result.
        return new Uri(new Uri(GetUpdateApiBaseUrl(), UriKind.Absolute), value).ToString();
    }
}
