namespace PelvaZo.Services.LibraryBrowsing;

/// <summary>Typo-tolerant string matching for search fallbacks and duplicate detection.</summary>
public static class FuzzyMatcher
{
    /// <summary>
    /// Jaro-Winkler similarity from 0 (nothing alike) to 1 (equal), ignoring case; a shared
    /// prefix of up to four characters raises the score.
    /// </summary>
    public static double JaroWinkler(string? first, string? second)
    {
        var a = (first ?? string.Empty).ToLowerInvariant();
        var b = (second ?? string.Empty).ToLowerInvariant();
        if (a == b) return 1.0;
        if (a.Length == 0 || b.Length == 0) return 0.0;

        var window = Math.Max(0, Math.Max(a.Length, b.Length) / 2 - 1);
        var aMatched = new bool[a.Length];
        var bMatched = new bool[b.Length];
        var matches = 0;
        for (var i = 0; i < a.Length; i++)
        {
            for (var j = Math.Max(0, i - window); j < Math.Min(b.Length, i + window + 1); j++)
            {
                if (bMatched[j] || a[i] != b[j]) continue;
                aMatched[i] = bMatched[j] = true;
                matches++;
                break;
            }
        }
        if (matches == 0) return 0.0;

        var transpositions = 0;
        for (int i = 0, k = 0; i < a.Length; i++)
        {
            if (!aMatched[i]) continue;
            while (!bMatched[k]) k++;
            if (a[i] != b[k]) transpositions++;
            k++;
        }
        double m = matches;
        var jaro = (m / a.Length + m / b.Length + (m - transpositions / 2.0) / m) / 3.0;
        var prefix = 0;
        while (prefix < Math.Min(4, Math.Min(a.Length, b.Length)) && a[prefix] == b[prefix]) prefix++;
        return jaro + prefix * 0.1 * (1 - jaro);
    }

    /// <summary>
    /// The candidates scoring at least minScore against the query, best first, at most
    /// maxResults. A candidate scores its best match of the whole text or of any run of as many
    /// words as the query has, so "dark side" finds "The Dark Side of the Moon".
    /// </summary>
    public static IReadOnlyList<string> FuzzyRank(IEnumerable<string> candidates, string query, double minScore, int maxResults)
    {
        var q = query.Trim();
        if (q.Length == 0) return [];
        var queryWords = q.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        return candidates
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.Ordinal)
            .Select(c => (Candidate: c, Score: Score(c, q, queryWords)))
            .Where(x => x.Score >= minScore)
            .OrderByDescending(x => x.Score).ThenBy(x => x.Candidate, StringComparer.OrdinalIgnoreCase)
            .Take(maxResults)
            .Select(x => x.Candidate)
            .ToList();
    }

    private static double Score(string candidate, string query, int queryWords)
    {
        var best = JaroWinkler(candidate.Trim(), query);
        var words = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i + queryWords <= words.Length && words.Length > queryWords; i++)
            best = Math.Max(best, JaroWinkler(string.Join(' ', words, i, queryWords), query));
        return best;
    }
}
