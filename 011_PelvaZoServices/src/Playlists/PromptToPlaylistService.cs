/*
 * Turns a free-text prompt into a stored dynamic playlist. InterpretAsync reads the first
 * user-preferences row to pick an AI provider and a timeout, builds a vocabulary of tags, artists,
 * languages and years from the library, sends the trimmed prompt with that vocabulary to the
 * provider, and grounds the reply by keeping only terms found in the vocabulary and clamping
 * numbers. CreateFromPromptAsync runs that interpretation, saves the Playlist first so its key
 * exists, then saves the config and seeds against that key, and can start background generation.
 * The grounding helpers are static and share no state.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.Playlists.AiProviders;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists;

public sealed class PromptToPlaylistService : IPromptToPlaylistService
{
    /// <summary>
    /// Upper bound on a playlist's result count. It is sent to the provider and also used as the
    /// top of the clamp in GroundResponse.
    /// </summary>
    private const int MaxResultLimit = 200;
    /// <summary>
    /// Per-category cap on how many vocabulary terms are sent to the provider.
    /// </summary>
    private const int VocabularyTopN = 200;

    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly IReadOnlyDictionary<string, IPromptToPlaylistProvider> _providers;
    private readonly IPlaylistGenerationBackgroundService _generationService;
    private readonly ILogger<PromptToPlaylistService> _logger;

    public PromptToPlaylistService(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IEnumerable<IPromptToPlaylistProvider> providers,
        IPlaylistGenerationBackgroundService generationService,
        ILogger<PromptToPlaylistService> logger)
    {
        _contextFactory = contextFactory;
        // Lookup by provider name ignores case. Two providers with the same name, compared
        // case-insensitively, make ToDictionary throw when the service is constructed.
        _providers = providers.ToDictionary(p => p.ProviderName, StringComparer.OrdinalIgnoreCase);
        _generationService = generationService;
        _logger = logger;
    }

    public async Task<PromptToPlaylistInterpretation> InterpretAsync(
        string prompt,
        CancellationToken cancellationToken = default)
    {
        // A blank prompt returns NoInterpretation before any database or provider call.
        if (string.IsNullOrWhiteSpace(prompt))
            return new PromptToPlaylistInterpretation(
                PromptToPlaylistStatus.NoInterpretation, null, "Prompt is empty.");

        await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

        UserPreferences? prefs = null;
        CancellationTokenSource? timeoutCts = null;

        // Uses the lowest-Id preferences row. With no rows, prefs stays null, so no timeout is
        // applied further down.
        prefs = await ctx.UserPreferences.AsNoTracking()
            .OrderBy(p => p.Id)
            .FirstOrDefaultAsync(cancellationToken);
        var providerName = AiProviderContext.FromPreferences(prefs).ProviderName;
        // An unknown provider name still yields a provider object, and its result goes through the
        // same status switch below.
        var provider = _providers.GetValueOrDefault(providerName)
            ?? new UnsupportedPromptToPlaylistProvider(providerName);

        var vocab = await BuildVocabularyAsync(ctx, cancellationToken);
        var aiRequest = new AiPromptToPlaylistRequest(prompt.Trim(), vocab, MaxResultLimit);

        // The linked source keeps honouring the caller's token while adding a timer. A timeout of
        // zero or less means no timer, so the call waits only on the caller's token.
        timeoutCts = prefs != null && prefs.AiSummaryTimeoutSeconds > 0
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
            : null;

        try
        {
            var activityToken = timeoutCts?.Token ?? cancellationToken;

            // The null-conditional call skips its argument when timeoutCts is null, so prefs! is
            // evaluated only when prefs is known to be non-null. The timer starts here, after the
            // vocabulary queries, so only the provider call is timed.
            timeoutCts?.CancelAfter(TimeSpan.FromSeconds(prefs!.AiSummaryTimeoutSeconds));
            var providerResult = await provider.InterpretAsync(aiRequest, activityToken);

            switch (providerResult.Status)
            {
                case PromptToPlaylistProviderStatus.Success:
                {
                    // On Success the provider's Response is taken as non-null and is filtered
                    // against the same vocabulary that was sent with the request.
                    var grounded = GroundResponse(providerResult.Response!, vocab);
                    return new PromptToPlaylistInterpretation(
                        PromptToPlaylistStatus.Generated,
                        grounded,
                        providerResult.Message,
                        providerResult.ProviderName);
                }
                case PromptToPlaylistProviderStatus.NoInterpretation:
                    return new PromptToPlaylistInterpretation(
                        PromptToPlaylistStatus.NoInterpretation,
                        null,
                        providerResult.Message,
                        providerResult.ProviderName);
                case PromptToPlaylistProviderStatus.Unavailable:
                    return new PromptToPlaylistInterpretation(
                        PromptToPlaylistStatus.Unavailable,
                        null,
                        providerResult.Message,
                        providerResult.ProviderName);
                // Any status not listed above is reported as Failed, with the provider's own
                // message.
                default:
                    return new PromptToPlaylistInterpretation(
                        PromptToPlaylistStatus.Failed,
                        null,
                        providerResult.Message,
                        providerResult.ProviderName);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && timeoutCts is { IsCancellationRequested: true })
        {
            // The catch filter catches only the case where our timer fired and the caller did not
            // cancel; a caller's cancellation is still thrown. For example, with a 30-second
            // setting and a slower provider, the caller gets Failed with a message naming 30
            // seconds.
            _logger.LogWarning(
                "Prompt-to-playlist request via {Provider} timed out after {Seconds}s",
                providerName, prefs!.AiSummaryTimeoutSeconds);
            return new PromptToPlaylistInterpretation(
                PromptToPlaylistStatus.Failed,
                null,
                $"The AI provider did not respond within {prefs.AiSummaryTimeoutSeconds} seconds.",
                providerName);
        }
        finally
        {
            // Disposing the linked source also stops its timer; it is null when no timeout was
            // set.
            timeoutCts?.Dispose();
        }
    }

    public async Task<PromptToPlaylistResult> CreateFromPromptAsync(
        string prompt,
        string? playlistName = null,
        bool generateAiNotes = false,
        bool startGeneration = true,
        CancellationToken cancellationToken = default)
    {
        var interpretation = await InterpretAsync(prompt, cancellationToken);
        // Any outcome other than a grounded Generated result returns with no playlist and writes
        // nothing to the database.
        if (interpretation.Status != PromptToPlaylistStatus.Generated || interpretation.GroundedResponse == null)
        {
            return new PromptToPlaylistResult(
                interpretation.Status,
                PlaylistId: null,
                PlaylistName: null,
                Interpretation: null,
                Message: interpretation.Message,
                ProviderName: interpretation.ProviderName);
        }

        var grounded = interpretation.GroundedResponse;
        var name = ResolvePlaylistName(playlistName, grounded, prompt);
        await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // MaxTrackCount uses the grounded ResultLimit, which GroundResponse always clamps to
        // 20–200; 60 covers a null. SourcePrompt keeps at most the first 1000 characters of the
        // trimmed prompt.
        var playlist = new Playlist
        {
            Name = name,
            Description = grounded.Interpretation,
            PlaylistType = "dynamic",
            MaxTrackCount = grounded.ResultLimit ?? 60,
            SortOrder = "manual",
            SourcePrompt = prompt.Trim().Length <= 1000 ? prompt.Trim() : prompt.Trim()[..1000],
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        ctx.Playlists.Add(playlist);
        // This first save runs before the config and seeds are built, because they read
        // playlist.Id and so need the key assigned on insert.
        await ctx.SaveChangesAsync(cancellationToken);

        var config = BuildConfig(playlist.Id, grounded, generateAiNotes);
        ctx.DynamicPlaylistConfigs.Add(config);

        // Artist seeds query tracks through the same context; the config added above stays pending
        // until the next save.
        var seeds = await ResolveSeedsAsync(ctx, grounded.Seeds, cancellationToken);
        foreach (var seed in seeds)
        {
            seed.PlaylistId = playlist.Id;
            ctx.DynamicPlaylistSeeds.Add(seed);
        }

        // Config and seeds are saved together here. If this save throws, the playlist saved above
        // stays stored without them.
        await ctx.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Created dynamic playlist '{Name}' (Id={Id}) from prompt via {Provider}",
            name, playlist.Id, interpretation.ProviderName);

        // Generation gets CancellationToken.None, so it is not tied to the caller's token. Its
        // task is not awaited, so the result returns without waiting for generation.
        if (startGeneration)
            _generationService.StartGenerationAsync(playlist.Id, CancellationToken.None, topUp: false);

        return new PromptToPlaylistResult(
            PromptToPlaylistStatus.Generated,
            playlist.Id,
            name,
            grounded.Interpretation,
            ProviderName: interpretation.ProviderName);
    }

    // ── Vocabulary (grounding) ───────────────────────────────────────────────

    internal static async Task<PromptToPlaylistVocabulary> BuildVocabularyAsync(
        PelvaZoDbContext ctx, CancellationToken ct)
    {
        // Ranks genres by how many tag rows use each one, most used first, and keeps the top 200
        // with empty strings dropped. Subgenres, moods, themes and instruments below follow the
        // same pattern.
        var genres = await ctx.TrackGenres.AsNoTracking()
            .Where(g => g.Genre != "")
            .GroupBy(g => g.Genre)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .Take(VocabularyTopN)
            .ToListAsync(ct);

        var subgenres = await ctx.TrackSubgenres.AsNoTracking()
            .Where(s => s.Subgenre != "")
            .GroupBy(s => s.Subgenre)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .Take(VocabularyTopN)
            .ToListAsync(ct);

        var moods = await ctx.TrackMoods.AsNoTracking()
            .Where(m => m.Mood != "")
            .GroupBy(m => m.Mood)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .Take(VocabularyTopN)
            .ToListAsync(ct);

        var themes = await ctx.TrackThemes.AsNoTracking()
            .Where(t => t.Theme != "")
            .GroupBy(t => t.Theme)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .Take(VocabularyTopN)
            .ToListAsync(ct);

        var instruments = await ctx.TrackInstruments.AsNoTracking()
            .Where(i => i.Instrument != "")
            .GroupBy(i => i.Instrument)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .Take(VocabularyTopN)
            .ToListAsync(ct);

        // Vocal styles, and production styles below, are taken distinct with no ranking, so which
        // 200 are kept depends on the order the database returns them in.
        var vocalTypes = await ctx.TrackVocalCharacteristics.AsNoTracking()
            .Where(v => v.VocalStyle != null && v.VocalStyle != "")
            .Select(v => v.VocalStyle!)
            .Distinct()
            .Take(VocabularyTopN)
            .ToListAsync(ct);

        var productionStyles = await ctx.TrackProductionStyles.AsNoTracking()
            .Where(p => p.ProductionStyle != null && p.ProductionStyle != "")
            .Select(p => p.ProductionStyle!)
            .Distinct()
            .Take(VocabularyTopN)
            .ToListAsync(ct);

        // Languages are capped at 50 rather than VocabularyTopN.
        var languages = await ctx.Tracks.AsNoTracking()
            .Where(t => t.Language != null && t.Language != "")
            .Select(t => t.Language!)
            .Distinct()
            .Take(50)
            .ToListAsync(ct);

        // Artists are ranked by how many tracks they have.
        var topArtists = await ctx.Tracks.AsNoTracking()
            .Where(t => t.Artist != null && t.Artist != "")
            .GroupBy(t => t.Artist!)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .Take(VocabularyTopN)
            .ToListAsync(ct);

        // Grouping on a constant gets the minimum and maximum year in one query. Only years
        // strictly between 1900 and 2200 count. With no such track the row is null and both bounds
        // are passed on as null.
        var yearBounds = await ctx.Tracks.AsNoTracking()
            .Where(t => t.Year != null && t.Year > 1900 && t.Year < 2200)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Min = g.Min(t => t.Year),
                Max = g.Max(t => t.Year)
            })
            .FirstOrDefaultAsync(ct);

        return new PromptToPlaylistVocabulary(
            genres, subgenres, moods, themes, instruments, vocalTypes,
            productionStyles, languages, topArtists,
            yearBounds?.Min, yearBounds?.Max);
    }

    // ── Grounding & normalisation ────────────────────────────────────────────

    internal static AiPromptToPlaylistResponse GroundResponse(
        AiPromptToPlaylistResponse raw, PromptToPlaylistVocabulary vocab)
    {
        // Every set ignores case, so "JAZZ" matches a vocabulary entry "Jazz", and TryGetValue
        // returns the stored spelling.
        var genreSet = ToHashSet(vocab.Genres);
        var subgenreSet = ToHashSet(vocab.Subgenres);
        var moodSet = ToHashSet(vocab.Moods);
        var themeSet = ToHashSet(vocab.Themes);
        var instrSet = ToHashSet(vocab.Instruments);
        var vocalSet = ToHashSet(vocab.VocalTypes);
        var prodSet = ToHashSet(vocab.ProductionStyles);
        var langSet = ToHashSet(vocab.Languages);
        // The seed query below keeps only artist, genre and mood seeds whose value is in the
        // matching set, rewrites each to its vocabulary spelling, drops repeats of the same type
        // and value regardless of case, and keeps at most 10.
        var artistSet = ToHashSet(vocab.TopArtists);

        // Seeds must reference grounded names (artists/genres/moods)
        var seeds = raw.Seeds
            .Where(s => s.SeedType is "artist" or "genre" or "mood")
            .Select(s => s.SeedType switch
            {
                "artist" => Match(s, artistSet),
                "genre" => Match(s, genreSet),
                "mood" => Match(s, moodSet),
                _ => null
            })
            .Where(s => s != null)
            .DistinctBy(s => (s!.SeedType, s.Value.ToLowerInvariant()))
            .Take(10)
            .Cast<PromptToPlaylistSeed>()
            .ToList();

        // Example: a missing limit becomes 60, 500 becomes 200 and 5 becomes 20.
        var resultLimit = Clamp(raw.ResultLimit ?? 60, 20, MaxResultLimit);
        // The threshold defaults to 40 and is kept within 0–100.
        var threshold = Clamp(raw.MinSimilarityThreshold ?? 40, 0, 100);

        // A year outside 1900–2200 (both ends allowed) becomes null, for example 1850; a null year
        // stays null.
        int? eraStart = raw.EraStartYear is < 1900 or > 2200 ? null : raw.EraStartYear;
        int? eraEnd = raw.EraEndYear is < 1900 or > 2200 ? null : raw.EraEndYear;
        // Reversed bounds are swapped, so 1999–1990 becomes 1990–1999. The swap is skipped if
        // either bound is missing.
        if (eraStart != null && eraEnd != null && eraStart > eraEnd)
            (eraStart, eraEnd) = (eraEnd, eraStart);

        var weights = NormalizeWeights(raw.Weights);

        // The name and interpretation text pass through unchanged. Every list is filtered against
        // its set, and the language is kept only in its vocabulary spelling; otherwise it is null.
        return new AiPromptToPlaylistResponse(
            SuggestedName: raw.SuggestedName,
            Interpretation: raw.Interpretation,
            Seeds: seeds,
            RequiredGenres: Filter(raw.RequiredGenres, genreSet),
            ExcludedGenres: Filter(raw.ExcludedGenres, genreSet),
            RequiredSubgenres: Filter(raw.RequiredSubgenres, subgenreSet),
            ExcludedSubgenres: Filter(raw.ExcludedSubgenres, subgenreSet),
            RequiredMoods: Filter(raw.RequiredMoods, moodSet),
            ExcludedMoods: Filter(raw.ExcludedMoods, moodSet),
            RequiredThemes: Filter(raw.RequiredThemes, themeSet),
            ExcludedThemes: Filter(raw.ExcludedThemes, themeSet),
            RequiredInstruments: Filter(raw.RequiredInstruments, instrSet),
            ExcludedInstruments: Filter(raw.ExcludedInstruments, instrSet),
            RequiredVocalTypes: Filter(raw.RequiredVocalTypes, vocalSet),
            RequiredProductionStyles: Filter(raw.RequiredProductionStyles, prodSet),
            RequiredLanguage: raw.RequiredLanguage != null && langSet.TryGetValue(raw.RequiredLanguage, out var lang) ? lang : null,
            EraStartYear: eraStart,
            EraEndYear: eraEnd,
            RequireTopTracksOnly: raw.RequireTopTracksOnly,
            ExcludeLiveTracks: raw.ExcludeLiveTracks,
            ResultLimit: resultLimit,
            MinSimilarityThreshold: threshold,
            Weights: weights);
    }

    internal static PromptToPlaylistWeights NormalizeWeights(PromptToPlaylistWeights? w)
    {
        // Null, NaN or negative values fall back to the built-in default; values above 1 are
        // capped at 1.
        double Get(double? v, double fallback)
            => v is null || double.IsNaN(v.Value) || v < 0 ? fallback : Math.Min(v.Value, 1.0);

        var defaults = SimilarityWeightDefaults.BuiltIn;
        // A missing weights object returns the built-in defaults as they are, without the scaling
        // below.
        if (w is null) return defaults;

        // The tone slot is forced to 0 when tone is disabled, so after scaling its share goes to
        // the other nine weights.
        var raw = new[]
        {
            Get(w.Genre, defaults.Genre!.Value),
            Get(w.Subgenre, defaults.Subgenre!.Value),
            SimilarityFeatures.IsToneEnabled ? Get(w.Tone, defaults.Tone!.Value) : 0.0,
            Get(w.Mood, defaults.Mood!.Value),
            Get(w.Vocal, defaults.Vocal!.Value),
            Get(w.Era, defaults.Era!.Value),
            Get(w.Tempo, defaults.Tempo!.Value),
            Get(w.Instrumentation, defaults.Instrumentation!.Value),
            Get(w.Lyrical, defaults.Lyrical!.Value),
            Get(w.Production, defaults.Production!.Value),
        };

        var sum = raw.Sum();
        // If every weight is zero, the sum is not positive and there is nothing to scale, so the
        // defaults are used.
        if (sum <= 0) return defaults;

        var scale = 1.0 / sum;
        // Scaling makes the weights sum to 1. Example: Genre 1.0, Mood 0.5, Era 0.5 and the rest 0
        // give a sum of 2, which becomes 0.5, 0.25 and 0.25.
        for (var i = 0; i < raw.Length; i++) raw[i] *= scale;

        // Positions in the array follow the same order as when it was built above.
        return new PromptToPlaylistWeights(
            Genre: raw[0], Subgenre: raw[1], Tone: raw[2], Mood: raw[3], Vocal: raw[4],
            Era: raw[5], Tempo: raw[6], Instrumentation: raw[7], Lyrical: raw[8], Production: raw[9]);
    }

    private static DynamicPlaylistConfig BuildConfig(
        int playlistId, AiPromptToPlaylistResponse grounded, bool generateAiNotes)
    {
        // Null weights fall back to the defaults, and a null component is stored as 0.
        var w = grounded.Weights ?? NormalizeWeights(null);
        // List filters are stored as pipe-joined strings, or null when empty. TopTracksThreshold
        // and AlgorithmVersion are fixed values here.
        return new DynamicPlaylistConfig
        {
            PlaylistId = playlistId,
            ResultLimit = grounded.ResultLimit ?? 60,
            WeightGenre = w.Genre ?? 0.0,
            WeightSubgenre = w.Subgenre ?? 0.0,
            WeightTone = w.Tone ?? 0.0,
            WeightMood = w.Mood ?? 0.0,
            WeightVocal = w.Vocal ?? 0.0,
            WeightEra = w.Era ?? 0.0,
            WeightTempo = w.Tempo ?? 0.0,
            WeightInstrumentation = w.Instrumentation ?? 0.0,
            WeightLyrical = w.Lyrical ?? 0.0,
            WeightProduction = w.Production ?? 0.0,
            RequiredGenres = Join(grounded.RequiredGenres),
            ExcludedGenres = Join(grounded.ExcludedGenres),
            RequiredSubgenres = Join(grounded.RequiredSubgenres),
            ExcludedSubgenres = Join(grounded.ExcludedSubgenres),
            RequiredMoods = Join(grounded.RequiredMoods),
            ExcludedMoods = Join(grounded.ExcludedMoods),
            RequiredThemes = Join(grounded.RequiredThemes),
            ExcludedThemes = Join(grounded.ExcludedThemes),
            RequiredInstruments = Join(grounded.RequiredInstruments),
            ExcludedInstruments = Join(grounded.ExcludedInstruments),
            RequiredVocalTypes = Join(grounded.RequiredVocalTypes),
            RequiredProductionStyles = Join(grounded.RequiredProductionStyles),
            RequiredLanguage = grounded.RequiredLanguage,
            EraStartYear = grounded.EraStartYear,
            EraEndYear = grounded.EraEndYear,
            RequireTopTracksOnly = grounded.RequireTopTracksOnly ?? false,
            ExcludeLiveTracks = grounded.ExcludeLiveTracks ?? false,
            GenerateAiPlaylistNotes = generateAiNotes,
            TopTracksThreshold = 10,
            MinSimilarityThreshold = grounded.MinSimilarityThreshold ?? 40,
            AlgorithmVersion = 1
        };
    }

    private static async Task<List<DynamicPlaylistSeed>> ResolveSeedsAsync(
        PelvaZoDbContext ctx, IReadOnlyList<PromptToPlaylistSeed> grounded,
        CancellationToken ct)
    {
        // Seeds are returned in input order. Each artist seed runs one query; other seed types are
        // stored without a track.
        var result = new List<DynamicPlaylistSeed>();
        foreach (var s in grounded)
        {
            if (s.SeedType == "artist")
            {
                // Finds the artist's most-played track, ignoring case on both sides; if no track
                // matches, SeedTrackId is null.
                var trackId = await ctx.Tracks.AsNoTracking()
                    .Where(t => t.Artist != null && t.Artist.ToLower() == s.Value.ToLower())
                    .OrderByDescending(t => t.PlayCount)
                    .Select(t => (int?)t.Id)
                    .FirstOrDefaultAsync(ct);
                result.Add(new DynamicPlaylistSeed { SeedType = "artist", SeedValue = s.Value, SeedTrackId = trackId });
            }
            else
            {
                result.Add(new DynamicPlaylistSeed { SeedType = s.SeedType, SeedValue = s.Value });
            }
        }
        return result;
    }

    /// <summary>
    /// If the list contains duplicates that differ only in case, the first one is kept. For the
    /// ranked lists that is the most-used spelling.
    /// </summary>
    private static HashSet<string> ToHashSet(IReadOnlyList<string> values)
        => new(values, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Example: a genre seed "JAZZ" with "Jazz" in the vocabulary returns a copy with Value "Jazz";
    /// a value not in the set returns null and is dropped.
    /// </summary>
    private static PromptToPlaylistSeed? Match(PromptToPlaylistSeed seed, HashSet<string> allowed)
        => allowed.TryGetValue(seed.Value, out var canonical)
            ? seed with { Value = canonical }
            : null;

    /// <summary>
    /// Keeps only known values, in their vocabulary spelling, without case-insensitive repeats and
    /// in first-seen order. Empty input returns a shared empty array.
    /// </summary>
    private static IReadOnlyList<string> Filter(IReadOnlyList<string> raw, HashSet<string> allowed)
    {
        if (raw.Count == 0) return Array.Empty<string>();
        var result = new List<string>();
        foreach (var v in raw)
        {
            if (allowed.TryGetValue(v, out var canonical) && !result.Contains(canonical, StringComparer.OrdinalIgnoreCase))
                result.Add(canonical);
        }
        return result;
    }

    /// <summary>
    /// Example: ["Rock", "Pop"] becomes "Rock|Pop", and an empty list becomes null.
    /// </summary>
    private static string? Join(IReadOnlyList<string> values)
        => values.Count == 0 ? null : string.Join('|', values);

    private static int Clamp(int value, int min, int max)
        => Math.Clamp(value, min, max);

    /// <summary>
    /// Uses the explicit name first, then the AI's suggested name, then the trimmed prompt.
    /// Example: an 80-character prompt is cut to its first 60 characters plus "…". If everything is
    /// blank, the name is "AI Playlist".
    /// </summary>
    private static string ResolvePlaylistName(string? explicitName, AiPromptToPlaylistResponse grounded, string prompt)
    {
        if (!string.IsNullOrWhiteSpace(explicitName)) return explicitName.Trim();
        if (!string.IsNullOrWhiteSpace(grounded.SuggestedName)) return grounded.SuggestedName.Trim();
        var fallback = prompt.Trim();
        if (fallback.Length > 60) fallback = fallback[..60] + "…";
        return string.IsNullOrWhiteSpace(fallback) ? "AI Playlist" : fallback;
    }
}
