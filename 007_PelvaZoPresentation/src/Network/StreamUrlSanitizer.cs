namespace PelvaZo.Presentation.Network;

/// <summary>
/// Returns a copy of an HTTP(S) URL with any URI-<b>userinfo</b> and known sensitive
/// <b>query</b> parameters removed, safe to display or persist.
/// </summary>
public static class StreamUrlSanitizer
{
    public static string Sanitize(string? url)
    {
        if (string.IsNullOrEmpty(url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // Null, empty or non-absolute input comes back unchanged.
            return url;
        }

        string rest = url, fragment = "";
        int hash = rest.IndexOf('#');
        // The fragment is split off before the query, so a '?' inside the fragment never counts as
        // the query start.
        if (hash >= 0) { fragment = rest[hash..]; rest = rest[..hash]; }

        string query = "";
        int q = rest.IndexOf('?');
        if (q >= 0) { query = rest[(q + 1)..]; rest = rest[..q]; }

        // Remove userinfo (everything up to the last '@' before the next path separator)
        // that preceded the path or, when there is no path, the query.
        int schemeSep = rest.IndexOf("://", StringComparison.Ordinal);
        if (schemeSep >= 0)
        {
            int authorityStart = schemeSep + 3;
            int authorityEnd = rest.IndexOf('/', authorityStart);
            if (authorityEnd < 0) authorityEnd = rest.Length;
            int authoritySeparator = rest.LastIndexOf('@', authorityEnd - 1, authorityEnd - authorityStart);
            if (authoritySeparator >= 0)
            {
                rest = rest[..authorityStart] + rest[(authoritySeparator + 1)..];
            }
        }

        if (query.Length > 0)
        {
            // Empty pairs from "&&" or a trailing '&' are dropped; the remaining pairs keep their
            // order and encoding.
            var kept = query.Split('&').Where(p => p.Length > 0 && !IsSensitive(p)).ToArray();
            query = string.Join('&', kept);
        }

        // If every pair was removed, the '?' is left out too.
        return query.Length > 0 ? rest + "?" + query + fragment : rest + fragment;
    }

    private static bool IsSensitive(string pair)
    {
        int equals = pair.IndexOf('=');
        string name = equals >= 0 ? pair[..equals] : pair;
        // The name is unescaped before matching, so "api%5Fkey" matches "api_key".
        try { name = Uri.UnescapeDataString(name); }
        catch (UriFormatException) { /* keep literal name on a bad escape */ }
        return SensitiveParams.Contains(name);
    }

    /// <summary>
    /// Names match case-insensitively, and only whole names: "tokenized" is kept.
    /// </summary>
    private static readonly HashSet<string> SensitiveParams = new(StringComparer.OrdinalIgnoreCase)
    {
        "access_token", "token", "api_key", "apikey", "x-plex-token",
        "session-id", "sessionid", "sig", "signature", "auth",
        "password", "pwd"
    };
}
