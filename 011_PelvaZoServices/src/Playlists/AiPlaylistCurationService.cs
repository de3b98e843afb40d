/*
 * Gathers a playlist's tracks, seeds and most common genres and moods into an
 * AiPlaylistCurationRequest. It passes the request to the curation provider whose ProviderName
 * matches the configured AI provider. A usable answer writes the description, hints, provider name
 * and time to the playlist. Checks run in a fixed order (provider disabled, playlist missing, no
 * tracks, no matching provider), so an empty playlist under an unsupported provider reports
 * NoTracks. Provider statuses and exceptions become AiPlaylistCurationStatus values without
 * touching the playlist, and the caller's own cancellation propagates.
 */
using System.Text.Json;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.Playlists.AiProviders;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists;

/// <summary>
/// Asks the configured AI provider for a playlist description and naming hints and stores them in
/// the playlist's AiGenerated* fields, apart from the user's own description.
/// </summary>
public sealed class AiPlaylistCurationService : IAiPlaylistCurationService
{
    /// <summary>
    /// Only the first 40 tracks in playlist order are sent as samples; the genre and mood tallies
    /// use every track.
    /// </summary>
    private const int MaxSampleTracks = 40;
    /// <summary>
    /// A longer description is cut to its first 2000 characters before it is stored.
    /// </summary>
    private const int MaxDescriptionLength = 2000;

    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly IReadOnlyDictionary<string, IPlaylistCurationProvider> _providers;
    private readonly ILogger<AiPlaylistCurationService>? _logger;

    public AiPlaylistCurationService(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IEnumerable<IPlaylistCurationProvider> providers,
        ILogger<AiPlaylistCurationService>? logger = null)
    {
        _contextFactory = contextFactory;
        // Provider lookup ignores case; two providers whose names differ only by case make
        // ToDictionary throw here.
        _providers = providers.ToDictionary(p => p.ProviderName, StringComparer.OrdinalIgnoreCase);
        _logger = logger;
    }

    /// <summary>
    /// Disabled when no AI provider is configured, Unavailable when the configured one has no
    /// curation support, NoTracks for an empty playlist; only Generated changes the playlist.
    /// </summary>
    public async Task<AiPlaylistCurationGenerationResult> GenerateAndStoreAsync(int playlistId, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var prefs = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(cancellationToken);
        var providerName = AiProviderContext.FromPreferences(prefs).ProviderName;
        if (string.IsNullOrEmpty(providerName) || providerName.Equals("none", StringComparison.OrdinalIgnoreCase))
            return new(AiPlaylistCurationStatus.Disabled, "AI playlist notes are disabled because no AI provider is configured.");

        var playlist = await db.Playlists
            .Include(p => p.DynamicConfig).ThenInclude(c => c!.Seeds)
            .FirstOrDefaultAsync(p => p.Id == playlistId, cancellationToken);
        if (playlist is null)
            return new(AiPlaylistCurationStatus.Failed, "Playlist not found.", providerName);

        var trackIds = await db.PlaylistTracks.AsNoTracking()
            .Where(pt => pt.PlaylistId == playlistId)
            .OrderBy(pt => pt.Position)
            .Select(pt => pt.TrackId)
            .ToListAsync(cancellationToken);
        // AsSplitQuery loads genres and moods in separate queries instead of one joined result.
        var byId = await db.Tracks.AsNoTracking().AsSplitQuery()
            .Include(t => t.Genres)
            .Include(t => t.Moods)
            .Where(t => trackIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, cancellationToken);
        // Restores playlist order from the unordered dictionary and drops ids that have no track
        // row.
        var tracks = trackIds.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
        if (tracks.Count == 0)
            return new(AiPlaylistCurationStatus.NoTracks, "The playlist has no tracks to describe.", providerName);

        if (!_providers.TryGetValue(providerName, out var provider))
            return new(AiPlaylistCurationStatus.Unavailable, $"The AI provider '{providerName}' does not support playlist notes.", providerName);

        var request = BuildRequest(playlist, tracks);
        // A timeout source exists only when a positive timeout is set; linking it keeps the
        // caller's token in force.
        using var timeout = prefs is { AiSummaryTimeoutSeconds: > 0 }
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
            : null;
        // The null-conditional call skips its argument when timeout is null, so prefs! is read
        // only when prefs matched the pattern above.
        timeout?.CancelAfter(TimeSpan.FromSeconds(prefs!.AiSummaryTimeoutSeconds));

        PlaylistCurationProviderResult result;
        try
        {
            result = await provider.GenerateAsync(request, timeout?.Token ?? cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && timeout is { IsCancellationRequested: true })
        {
            // Reached only when the timeout fired and the caller's token didn't; a caller's cancel
            // passes both handlers and propagates.
            return new(AiPlaylistCurationStatus.Failed,
                $"The AI provider did not respond within {prefs!.AiSummaryTimeoutSeconds} seconds.", providerName);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Playlist curation via {Provider} failed for playlist {Id}", providerName, playlistId);
            return new(AiPlaylistCurationStatus.Failed, ex.Message, providerName);
        }

        // The provider's own name is used when it gives one; otherwise the configured name is
        // used.
        var name = string.IsNullOrWhiteSpace(result.ProviderName) ? providerName : result.ProviderName;
        var description = result.Description?.Trim();
        // Hints are trimmed, blanks are dropped and duplicates are removed ignoring case, keeping
        // the first spelling: [" Late night ", "late night", ""] becomes ["Late night"].
        var hints = (result.CurationHints ?? [])
            .Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        switch (result.Status)
        {
            // Success counts only with a non-empty description or at least one hint; an empty
            // Success falls through to NoSuggestion.
            case PlaylistCurationProviderStatus.Success when !string.IsNullOrEmpty(description) || hints.Count > 0:
                break;
            case PlaylistCurationProviderStatus.Success:
            case PlaylistCurationProviderStatus.NoSuggestion:
                return new(AiPlaylistCurationStatus.NoSuggestion, result.Message ?? "The AI provider had no suggestion for this playlist.", name);
            case PlaylistCurationProviderStatus.Unavailable:
                return new(AiPlaylistCurationStatus.Unavailable, result.Message, name);
            // Any other provider status, Failed included, is reported as Failed with the
            // provider's message.
            default:
                return new(AiPlaylistCurationStatus.Failed, result.Message, name);
        }

        playlist.AiGeneratedDescription = description is { Length: > MaxDescriptionLength } ? description[..MaxDescriptionLength] : description;
        // With no hints the field is stored as null rather than an empty array; the description
        // can also be null when only hints came back.
        playlist.AiGeneratedCurationHintsJson = hints.Count > 0 ? JsonSerializer.Serialize(hints) : null;
        playlist.AiGeneratedProviderName = name;
        playlist.AiGeneratedAt = DateTime.UtcNow;
        // This is the only write to the playlist; every earlier return leaves it unchanged.
        await db.SaveChangesAsync(cancellationToken);
        return new(AiPlaylistCurationStatus.Generated, result.Message, name);
    }

    private static AiPlaylistCurationRequest BuildRequest(Playlist playlist, IReadOnlyList<Track> tracks)
    {
        // Takes the ten most frequent values ignoring case, with ties ordered by name; each group
        // keeps the spelling it met first, so ["Rock", "rock", "Jazz"] gives ["Rock", "Jazz"].
        static IReadOnlyList<string> Top(IEnumerable<string> values) => values
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Key).Take(10).ToList();

        // Seeds with a blank value are skipped, which SeedValue! relies on.
        var seeds = (playlist.DynamicConfig?.Seeds ?? [])
            .Where(s => !string.IsNullOrWhiteSpace(s.SeedValue))
            .Select(s => new LibraryExpansionDiscoverySeed(s.SeedType, s.SeedValue!))
            .ToList();
        var sample = tracks.Take(MaxSampleTracks)
            .Select(t => new LibraryExpansionDiscoveryTrackSample(t.Title ?? string.Empty, t.Artist ?? string.Empty, t.Album ?? string.Empty))
            .ToList();
        return new AiPlaylistCurationRequest(
            playlist.Name,
            playlist.Description,
            playlist.SourcePrompt,
            seeds,
            sample,
            Top(tracks.SelectMany(t => t.Genres.Select(g => g.Genre))),
            Top(tracks.SelectMany(t => t.Moods.Select(m => m.Mood))));
    }
}
