using System.Globalization;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace PelvaZo.Remote.Server.Endpoints;

/// <summary>
/// Conditional GET support: sets ETag (and Last-Modified) on the response and says when the
/// client's copy is still current.
/// </summary>
internal static class HttpCache
{
    /// <summary>
    /// Returns a 304 result when If-None-Match names the tag, or, without If-None-Match, when
    /// If-Modified-Since is not older than lastModified (whole seconds); otherwise null.
    /// </summary>
    public static IResult? TryNotModified(HttpContext context, string etag, DateTime? lastModified = null)
    {
        var response = context.Response.GetTypedHeaders();
        response.ETag = EntityTagHeaderValue.Parse(etag);
        var modified = lastModified is { } value
            ? new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc)).AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond))
            : (DateTimeOffset?)null;
        if (modified is not null) response.LastModified = modified;

        var request = context.Request.GetTypedHeaders();
        if (request.IfNoneMatch is { Count: > 0 } candidates)
        {
            var current = response.ETag;
            return candidates.Any(tag => tag.Equals(EntityTagHeaderValue.Any) || tag.Compare(current, useStrongComparison: false))
                ? Results.StatusCode(StatusCodes.Status304NotModified)
                : null;
        }

        return modified is not null && request.IfModifiedSince is { } since && since >= modified
            ? Results.StatusCode(StatusCodes.Status304NotModified)
            : null;
    }

    /// <summary>Weak tag for a list: its newest change time and its row count.</summary>
    public static string WeakListTag(DateTime? maxUpdated, int count)
        => $"W/\"{(maxUpdated?.Ticks ?? 0).ToString("x", CultureInfo.InvariantCulture)}-{count.ToString("x", CultureInfo.InvariantCulture)}\"";

    /// <summary>Strong tag for one row, from its change time.</summary>
    public static string StrongRowTag(DateTime updated) => $"\"{updated.Ticks.ToString("x", CultureInfo.InvariantCulture)}\"";

    /// <summary>Strong tag for bytes: the first 16 bytes of their SHA-256.</summary>
    public static string StrongContentTag(byte[] content) => $"\"{Convert.ToHexString(SHA256.HashData(content), 0, 16).ToLowerInvariant()}\"";
}
