/*
 * Binds track-list query string values and validates them in TryBuild, which produces either a
 * TrackQueryDto wrapping a LibraryFilterDto or one error message. Checks run in a fixed order and
 * the first failure returns, so a request gets at most one error. Paging values are never
 * rejected, only defaulted or clamped.
 */
using PelvaZo.Domain.Enums;
using PelvaZo.Remote.Contracts;
using Microsoft.AspNetCore.Mvc;
using System.Linq;

namespace PelvaZo.Remote.Server.Controllers;

public sealed class TrackQueryParameters
{
    /// <summary>
    /// The search text binds from the short key q, not from the property name.
    /// </summary>
    [FromQuery(Name = "q")]
    public string? Query { get; init; }

    public string Sort { get; init; } = "Artist";

    public bool SortDescending { get; init; }

    /// <summary>
    /// Filter arrays default to empty, so they are not null when their key is absent from the
    /// request.
    /// </summary>
    public string[] RequiredGenre { get; init; } = [];

    public string[] ExcludedGenre { get; init; } = [];

    public string[] RequiredSubgenre { get; init; } = [];

    public string[] ExcludedSubgenre { get; init; } = [];

    public string[] RequiredMood { get; init; } = [];

    public string[] ExcludedMood { get; init; } = [];

    public string[] RequiredTheme { get; init; } = [];

    public string[] ExcludedTheme { get; init; } = [];

    public string[] RequiredTag { get; init; } = [];

    public string[] ExcludedTag { get; init; } = [];

    public string[] RequiredInstrument { get; init; } = [];

    public string[] ExcludedInstrument { get; init; } = [];

    public string[] RequiredVocalType { get; init; } = [];

    public string[] RequiredProductionStyle { get; init; } = [];

    public int? Page { get; init; }

    public int? PageSize { get; init; }

    public int? EraMin { get; init; }

    public int? EraMax { get; init; }

    public int? MinRating { get; init; }

    public int? PlayCountMin { get; init; }

    public int? PlayCountMax { get; init; }

    public bool UnplayedOnly { get; init; }

    public bool TryBuild(out TrackQueryDto? query, out string? error)
    {
        query = null;
        error = null;
        if (Query?.Length > 256)
        {
            error = "q must be 256 characters or fewer.";
            return false;
        }

        // Parsing ignores case, and the query later stores sort.ToString(), so the enum's own
        // spelling is passed on rather than the client's casing.
        if (!Enum.TryParse<SortOption>(Sort, ignoreCase: true, out var sort))
        {
            error = $"Unknown sort option '{Sort}'.";
            return false;
        }

        // Fourteen lists, because vocal type and production style have only required forms.
        var filterSets = new[]
        {
            RequiredGenre, ExcludedGenre,
            RequiredSubgenre, ExcludedSubgenre,
            RequiredMood, ExcludedMood,
            RequiredTheme, ExcludedTheme,
            RequiredTag, ExcludedTag,
            RequiredInstrument, ExcludedInstrument,
            RequiredVocalType, RequiredProductionStyle,
        };
        // One list over 20 entries, or any blank or over-128-character value in any list, rejects
        // the whole request.
        if (filterSets.Any(list => list.Length > 20) ||
            filterSets.SelectMany(list => list).Any(value => string.IsNullOrWhiteSpace(value) || value.Length > 128))
        {
            error = "Each filter accepts at most 20 non-empty values of 128 characters or fewer.";
            return false;
        }

        if (MinRating is < 0 or > 5)
        {
            error = "minRating must be between 0 and 5.";
            return false;
        }

        // Both era bounds or neither; with both set, min above max fails. Example: eraMin=1990
        // alone fails, 1990 and 1980 fails, 1980 and 1990 passes.
        if ((EraMin is null) != (EraMax is null) || EraMin > EraMax)
        {
            error = "eraMin and eraMax must form a valid range.";
            return false;
        }

        // Same pairing rule as era, plus a non-negative minimum; the maximum is bounded only by
        // being at least the minimum.
        if ((PlayCountMin is null) != (PlayCountMax is null) ||
            PlayCountMin < 0 ||
            PlayCountMin > PlayCountMax)
        {
            error = "playCountMin and playCountMax must form a non-negative range.";
            return false;
        }

        // Null comparisons are false, so missing values fall back: page 0 or null becomes 1;
        // pageSize null or 0 becomes 50, and 800 becomes 500.
        var page = Page >= 1 ? Page.Value : 1;
        var pageSize = PageSize >= 1 ? Math.Min(PageSize.Value, 500) : 50;

        // The null-forgiving EraMax and PlayCountMax are sound because the pairing checks
        // guarantee each maximum is set whenever its minimum is.
        var filter = new LibraryFilterDto(
            RequiredGenre,
            ExcludedGenre,
            RequiredSubgenre,
            ExcludedSubgenre,
            RequiredMood,
            ExcludedMood,
            RequiredTheme,
            ExcludedTheme,
            RequiredTag,
            ExcludedTag,
            RequiredInstrument,
            ExcludedInstrument,
            RequiredVocalType,
            RequiredProductionStyle,
            EraMin is null ? null : new RangeValueDto(EraMin.Value, EraMax!.Value),
            MinRating,
            PlayCountMin is null ? null : new RangeValueDto(PlayCountMin.Value, PlayCountMax!.Value),
            UnplayedOnly);
        // The 256 limit is checked before trimming, and a whitespace-only q passes through as an
        // empty string.
        query = new TrackQueryDto(
            Query?.Trim(),
            filter,
            sort.ToString(),
            SortDescending,
            page,
            pageSize);
        return true;
    }
}
