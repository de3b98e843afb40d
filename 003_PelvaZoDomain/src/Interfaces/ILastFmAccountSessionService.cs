/*
 * Manages a Last.fm account session, exposed as State with a Changed event. It covers
 * initialization, verification, two-step authentication where the first step takes an API key and
 * secret and may return a Uri, settings, disconnecting, and handling of unassigned items.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface ILastFmAccountSessionService
{
    LastFmAccountState State { get; }

    event EventHandler? Changed;

    Task InitializeAsync(CancellationToken ct = default);

    Task<bool> VerifyAsync(CancellationToken ct = default);

    Task<Uri?> BeginAuthenticationAsync(
        string apiKey,
        string secret,
        CancellationToken ct = default);

    Task CompleteAuthenticationAsync(CancellationToken ct = default);

    Task SaveSettingsAsync(
        bool enabled,
        string? apiKey = null,
        string? secret = null,
        CancellationToken ct = default);

    Task DisconnectAsync(CancellationToken ct = default);

    Task<LastFmOwnershipSummary> GetOwnershipSummaryAsync(
        CancellationToken ct = default);

    Task<int[]> CaptureUnassignedAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes item ids, such as those from CaptureUnassignedAsync, along with the account key the
    /// caller expects. The discard flag chooses how they are resolved, and the call returns an int.
    /// </summary>
    Task<int> ResolveUnassignedAsync(
        IReadOnlyCollection<int> ids,
        string expectedAccountKey,
        bool discard,
        CancellationToken ct = default);
}
