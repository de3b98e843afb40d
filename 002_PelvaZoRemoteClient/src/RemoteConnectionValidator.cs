/*
 * Checks a pairing against its server in a fixed order: health, then server info, then the
 * advertised features. Health must return a payload whose API major version equals the client's,
 * and info must return a payload whose features include every required capability. Each failure is
 * returned as an outcome with a message rather than thrown, except cancellation, which is
 * rethrown. When a connectivity service is supplied, the calls use the token of a scope built from
 * it. ThrowIfUnavailable is called on that scope before the first request, after each awaited call
 * and at the start of each catch, so it can throw before any result is returned.
 */
using System;
using System.Net.Http;
using System.Security.Authentication;
using System.Text.Json;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Client;

public sealed record RemoteConnectionValidationResult(
    RemoteConnectionValidationOutcome Outcome,
    string Message,
    ServerInfoDto? ServerInfo = null,
    IReadOnlyList<string>? MissingCapabilities = null)
{
    public bool IsSuccess => Outcome == RemoteConnectionValidationOutcome.Success;
}

public sealed class RemoteConnectionValidator : IRemoteConnectionValidator
{
    /// <summary>
    /// Compared without regard to case. A server that lacks any entry fails with
    /// MissingCapabilities, and the result lists every absent entry.
    /// </summary>
    public static IReadOnlySet<string> RequiredCapabilities { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "tracks",
            "albums",
            "artists",
            "artwork",
            "stream",
            "plays",
            "patch",
            "playlists",
            "playlists-write",
            "playlist-transfer",
            "playlist-curation",
            "playlist-dynamic-definition",
            "queue",
            "queue-write",
            "session",
        };

    /// <summary>
    /// Creates one client per validation. The public constructors use first-contact clients with a
    /// 15-second timeout.
    /// </summary>
    private readonly Func<PairingBlob, RemoteClient> _clientFactory;
    private readonly IConnectivityService? _connectivity;

    public RemoteConnectionValidator()
        : this(
            pairing => RemoteClient.ForFirstContact(pairing, TimeSpan.FromSeconds(15), null),
            connectivity: null)
    {
    }

    public RemoteConnectionValidator(IConnectivityService connectivity)
        : this(
            pairing => RemoteClient.ForFirstContact(
                pairing,
                TimeSpan.FromSeconds(15),
                connectivity),
            connectivity)
    {
    }

    /// <summary>
    /// The factory is not null-checked here, and connectivity may be null, which disables the
    /// scope.
    /// </summary>
    internal RemoteConnectionValidator(
        Func<PairingBlob, RemoteClient> clientFactory,
        IConnectivityService? connectivity = null)
    {
        _clientFactory = clientFactory;
        _connectivity = connectivity;
    }

    public async Task<RemoteConnectionValidationResult> ValidateAsync(
        PairingBlob pairing,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pairing);

        // Without a connectivity service, operation is null, every ThrowIfUnavailable call is
        // skipped, and the caller's token is used directly.
        using var operation = _connectivity is null
            ? null
            : new ConnectivityOperationScope(_connectivity, cancellationToken);
        operation?.ThrowIfUnavailable();
        var token = operation?.Token ?? cancellationToken;

        try
        {
            // The client is disposed when the try block exits, including on every early return.
            using var client = _clientFactory(pairing);

            var health = await client.GetHealthAsync(token).ConfigureAwait(false);
            operation?.ThrowIfUnavailable();
            if (health is null)
            {
                return Result(
                    RemoteConnectionValidationOutcome.InvalidResponse,
                    "Server returned no health payload.");
            }

            // Only the major version is compared, so a server that differs from the client only in
            // minor version still passes this check.
            if (health.ApiMajorVersion != ApiVersion.Major)
            {
                return Result(
                    RemoteConnectionValidationOutcome.ApiVersionMismatch,
                    $"Server API v{health.ApiMajorVersion} is incompatible with client API v{ApiVersion.Major}.");
            }

            var info = await client.GetServerInfoAsync(token).ConfigureAwait(false);
            operation?.ThrowIfUnavailable();
            if (info is null)
            {
                return Result(
                    RemoteConnectionValidationOutcome.InvalidResponse,
                    "Server returned no info payload.");
            }

            // For example, if a server lacks "queue" and "albums", the message reads "Server is
            // missing required capabilities: albums, queue." because the missing names are sorted
            // before they are joined.
            var features = info.Features.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var missing = RequiredCapabilities
                .Where(feature => !features.Contains(feature))
                .Order()
                .ToArray();
            if (missing.Length > 0)
            {
                return new RemoteConnectionValidationResult(
                    RemoteConnectionValidationOutcome.MissingCapabilities,
                    "Server is missing required capabilities: " + string.Join(", ", missing) + ".",
                    info,
                    missing);
            }

            // The display name comes from the server-reported name, then the pairing's name, and
            // finally the host of the pairing endpoint.
            return new RemoteConnectionValidationResult(
                RemoteConnectionValidationOutcome.Success,
                "Connected to " + (info.ServerName ?? pairing.ServerName ?? new Uri(pairing.Endpoint).Host) + ".",
                info,
                Array.Empty<string>());
        }
        catch (OperationCanceledException)
        {
            // The scope is checked first, so an unavailable connection can surface from here in
            // place of the cancellation.
            operation?.ThrowIfUnavailable();
            throw;
        }
        catch (RemoteAuthException)
        {
            operation?.ThrowIfUnavailable();
            return Result(
                RemoteConnectionValidationOutcome.Unauthorized,
                "Authentication was rejected. The device token may be invalid or revoked.");
        }
        catch (HttpRequestException ex) when (
            !string.IsNullOrWhiteSpace(pairing.CertFingerprint) &&
            ContainsAuthenticationFailure(ex))
        {
            // This catch runs only when the pairing pins a fingerprint and an
            // AuthenticationException appears somewhere in the exception chain. Any other HTTP
            // failure falls through to Unreachable.
            operation?.ThrowIfUnavailable();
            return Result(
                RemoteConnectionValidationOutcome.TlsPinMismatch,
                "The server certificate does not match the pairing fingerprint.");
        }
        catch (HttpRequestException ex)
        {
            operation?.ThrowIfUnavailable();
            return Result(
                RemoteConnectionValidationOutcome.Unreachable,
                "Could not reach server: " + ex.Message);
        }
        catch (JsonException)
        {
            // Malformed JSON from either the health call or the info call is reported as
            // InvalidResponse.
            operation?.ThrowIfUnavailable();
            return Result(
                RemoteConnectionValidationOutcome.InvalidResponse,
                "Server returned an invalid compatibility response.");
        }
    }

    private static bool ContainsAuthenticationFailure(Exception exception)
    {
        // The walk starts with the exception itself and follows InnerException until it reaches
        // null.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is AuthenticationException)
                return true;
        }

        return false;
    }

    private static RemoteConnectionValidationResult Result(
        RemoteConnectionValidationOutcome outcome,
        string message) => new(outcome, message);
}
