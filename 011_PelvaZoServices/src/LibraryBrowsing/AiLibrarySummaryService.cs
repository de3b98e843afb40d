/*
 * Builds fact lines from the artist or album details and hands them to a generic SummarizeAsync.
 * That method picks the provider named in the preferences, reuses a cached summary when the input
 * hash matches, and otherwise calls the provider under an optional time limit. Only a non-blank
 * success is stored. The two public methods differ only in their facts, cache table, lookup filter
 * and new-row factory, which they pass in as delegates. Every non-success outcome is returned as a
 * status with a message; only the caller's own cancellation escapes as an exception.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.LibraryBrowsing.AiProviders;

namespace PelvaZo.Services.LibraryBrowsing;

/// <summary>
/// AI-written summaries for the artist and album pages, from the library's own facts about the
/// artist or album. A summary is kept per name and provider in artist_summary_cache /
/// album_summary_cache and reused while the facts, provider and model stay the same.
/// </summary>
public sealed class AiLibrarySummaryService(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    IEnumerable<ILibrarySummaryProvider> providers,
    ILogger<AiLibrarySummaryService>? logger = null) : IAiLibrarySummaryService
{
    /// <summary>
    /// Stored text is cut to this many characters.
    /// </summary>
    private const int MaxSummaryLength = 2000;

    public async Task<AiLibrarySummaryResult> GenerateArtistSummaryAsync(
        ArtistDetailsDto artistDetails, bool forceRegenerate = false, CancellationToken cancellationToken = default)
    {
        // Normalize trims, applies NFKC and lower-cases invariantly, so " The Beatles" and "the
        // beatles " share one cache key.
        var key = Normalize(artistDetails.Name);
        List<string> facts =
        [
            $"Artist: {artistDetails.Name}",
            $"In the library: {artistDetails.TotalTracks} tracks on {artistDetails.TotalAlbums} albums, played {artistDetails.TotalPlayCount} times",
        ];
        // An album with a year becomes "Title (year)"; one without a year keeps just its title.
        AddList(facts, "Albums", artistDetails.Albums.Select(a => a.Year is { } year ? $"{a.Title} ({year})" : a.Title));
        AddList(facts, "Most played tracks", artistDetails.TopTracks.Select(t => t.Title));
        AddCommon(facts, artistDetails.TopGenres, artistDetails.TopMoods, artistDetails.SimilarArtists, artistDetails.AverageBpm, artistDetails.AverageEnergy);
        // The delegates let one generic method read and write either cache table.
        return await SummarizeAsync(
            db => db.ArtistSummaryCacheEntries, e => e.ArtistNameNormalized == key,
            () => new ArtistSummaryCacheEntry { ArtistName = artistDetails.Name, ArtistNameNormalized = key },
            e => e.SummaryText, (e, text) => e.SummaryText = text,
            new LibrarySummaryRequest("artist", artistDetails.Name, facts), forceRegenerate, cancellationToken);
    }

    public async Task<AiLibrarySummaryResult> GenerateAlbumSummaryAsync(
        AlbumDetailsDto albumDetails, bool forceRegenerate = false, CancellationToken cancellationToken = default)
    {
        var artistKey = Normalize(albumDetails.Artist);
        var albumKey = Normalize(albumDetails.Title);
        List<string> facts = [$"Album: {albumDetails.Title} by {albumDetails.Artist}", $"Tracks in the library: {albumDetails.Tracks.Count}"];
        if (albumDetails.Year is { } year) facts.Add($"Year: {year}");
        AddList(facts, "Track list", albumDetails.Tracks.Select(t => t.Title));
        AddCommon(facts, albumDetails.TopGenres, albumDetails.TopMoods, albumDetails.SimilarArtists, albumDetails.AverageBpm, albumDetails.AverageEnergy);
        // An album's cache row is found by both normalized artist and normalized title, so albums
        // with the same title by different artists keep separate summaries.
        return await SummarizeAsync(
            db => db.AlbumSummaryCacheEntries, e => e.ArtistNameNormalized == artistKey && e.AlbumTitleNormalized == albumKey,
            () => new AlbumSummaryCacheEntry
            {
                ArtistName = albumDetails.Artist, ArtistNameNormalized = artistKey,
                AlbumTitle = albumDetails.Title, AlbumTitleNormalized = albumKey,
            },
            e => e.SummaryText, (e, text) => e.SummaryText = text,
            new LibrarySummaryRequest("album", $"{albumDetails.Title} by {albumDetails.Artist}", facts), forceRegenerate, cancellationToken);
    }

    /// <summary>
    /// Unavailable when no AI provider is configured or the configured one writes no summaries;
    /// the cached summary when its input hash matches and no fresh one is asked for.
    /// </summary>
    private async Task<AiLibrarySummaryResult> SummarizeAsync<TEntry>(
        Func<PelvaZoDbContext, DbSet<TEntry>> table, Expression<Func<TEntry, bool>> subject, Func<TEntry> create,
        Func<TEntry, string> getText, Action<TEntry, string> setText,
        LibrarySummaryRequest request, bool forceRegenerate, CancellationToken cancellationToken)
        where TEntry : class, IAiCachedOutputEntry
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var prefs = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(cancellationToken);
        var context = AiProviderContext.FromPreferences(prefs);
        var providerName = context.ProviderName;
        // An empty or "none" provider (any case) stops the call before the cache is read.
        if (string.IsNullOrEmpty(providerName) || providerName.Equals("none", StringComparison.OrdinalIgnoreCase))
            return new(AiLibrarySummaryStatus.Unavailable, Message: "AI summaries are off because no AI provider is configured.");
        // The provider is matched by name, ignoring case; the first match wins.
        var provider = providers.FirstOrDefault(p => p.ProviderName.Equals(providerName, StringComparison.OrdinalIgnoreCase));
        if (provider is null)
            return new(AiLibrarySummaryStatus.Unavailable, Message: $"The AI provider '{providerName}' does not write library summaries.", ProviderName: providerName);

        // The hash covers both the request's facts and the provider context, so a change in either
        // makes the cached row stale.
        var hash = AiPersistenceConventions.ComputeInputSnapshotHash(request, context);
        // Rows are kept per subject and provider name, so switching providers neither reuses nor
        // removes another provider's summary.
        var cached = await table(db).Where(subject).FirstOrDefaultAsync(e => e.ProviderName == provider.ProviderName, cancellationToken);
        // A matching hash returns the stored text without calling the provider, unless
        // forceRegenerate asks for a fresh one.
        if (!forceRegenerate && cached is not null && cached.InputSnapshotHash == hash)
            return new(AiLibrarySummaryStatus.Generated, getText(cached), null, cached.ProviderName, cached.GeneratedAt, cached.UpdatedAt, WasCached: true);

        using var timeout = prefs is { AiSummaryTimeoutSeconds: > 0 } ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken) : null;
        timeout?.CancelAfter(TimeSpan.FromSeconds(prefs!.AiSummaryTimeoutSeconds));
        LibrarySummaryProviderResult result;
        try
        {
            result = await provider.GenerateAsync(request, timeout?.Token ?? cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && timeout is { IsCancellationRequested: true })
        {
            return new(AiLibrarySummaryStatus.Failed, Message: $"The AI provider did not respond within {prefs!.AiSummaryTimeoutSeconds} seconds.", ProviderName: providerName);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger?.LogWarning(ex, "Library summary via {Provider} failed for {Subject}", providerName, request.SubjectName);
            return new(AiLibrarySummaryStatus.Failed, Message: ex.Message, ProviderName: providerName);
        }

        var summary = result.Summary?.Trim();
        switch (result.Status)
        {
            // A success whose trimmed summary is blank is reported as NoSummary, like an explicit
            // NoSummary.
            case LibrarySummaryProviderStatus.Success when !string.IsNullOrEmpty(summary):
                break;
            case LibrarySummaryProviderStatus.Success:
            case LibrarySummaryProviderStatus.NoSummary:
                return new(AiLibrarySummaryStatus.NoSummary, Message: result.Message, ProviderName: provider.ProviderName);
            case LibrarySummaryProviderStatus.Unavailable:
                return new(AiLibrarySummaryStatus.Unavailable, Message: result.Message, ProviderName: provider.ProviderName);
            default:
                return new(AiLibrarySummaryStatus.Failed, Message: result.Message, ProviderName: provider.ProviderName);
        }

        // A regenerated summary replaces the row's text and keeps the time it was first generated.
        var now = DateTime.UtcNow;
        if (cached is null)
        {
            cached = create();
            cached.ProviderName = provider.ProviderName;
            cached.GeneratedAt = now;
            table(db).Add(cached);
        }
        // Only the first 2000 characters are stored; for example, a 2500-character summary loses
        // its last 500.
        setText(cached, summary is { Length: > MaxSummaryLength } ? summary[..MaxSummaryLength] : summary);
        cached.InputSnapshotHash = hash;
        cached.UpdatedAt = now;
        await db.SaveChangesAsync(cancellationToken);
        return new(AiLibrarySummaryStatus.Generated, getText(cached), result.Message, cached.ProviderName, cached.GeneratedAt, cached.UpdatedAt);
    }

    private static void AddCommon(List<string> facts, IReadOnlyList<TagCount> genres, IReadOnlyList<TagCount> moods,
        IReadOnlyList<SimilarArtistRecommendation> similar, double? averageBpm, double? averageEnergy)
    {
        AddList(facts, "Top genres", genres.Select(t => t.Name));
        AddList(facts, "Top moods", moods.Select(t => t.Name));
        AddList(facts, "Similar artists in the library", similar.Select(s => s.ArtistName));
        if (averageBpm is { } bpm) facts.Add($"Average tempo: {bpm:0} BPM");
        if (averageEnergy is { } energy) facts.Add($"Average energy: {energy:0}");
    }

    private static void AddList(List<string> facts, string label, IEnumerable<string?> values)
    {
        // Blank values are dropped, case-insensitive duplicates reduced to their first spelling,
        // and at most 12 kept. ["Rock","rock"," ","Pop"] gives "Top genres: Rock, Pop", and an
        // empty result adds no line at all.
        var list = values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();
        if (list.Count > 0) facts.Add($"{label}: {string.Join(", ", list)}");
    }

    /// <summary>
    /// The result of Normalize is the key stored in the *Normalized cache columns.
    /// </summary>
    private static string Normalize(string value) => value.Trim().Normalize(NormalizationForm.FormKC).ToLower(CultureInfo.InvariantCulture);
}
