using System.Security.Cryptography;
using System.Text;

namespace PelvaZo.Services.Scrobbling;

/// <summary>Last.fm scrobbling protocol rules.</summary>
public static class LastFmScrobblingService
{
    /// <summary>
    /// The api_sig Last.fm requires on signed calls: every parameter except format and callback,
    /// as name then value in ordinal name order, followed by the shared secret, MD5-hashed and
    /// written as lowercase hex.
    /// </summary>
    public static string ComputeApiSig(IEnumerable<KeyValuePair<string, string>> parameters, string secret)
    {
        var text = new StringBuilder();
        foreach (var (name, value) in parameters.Where(p => p.Key is not ("format" or "callback")).OrderBy(p => p.Key, StringComparer.Ordinal))
            text.Append(name).Append(value);
        text.Append(secret);
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
    }
}
