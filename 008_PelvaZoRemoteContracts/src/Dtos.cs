/*
 * Defines the records exchanged for the queue, server info and playback state, plus a helper that
 * packs an album title and artist into one URL-safe base64 id. Encode and TryDecode mirror each
 * other: same separator, same character swaps and padding handling.
 */
using System.Text;

namespace PelvaZo.Remote.Contracts;

public sealed record QueueItemDto(
    int Id,
    int Position,
    string Status,
    string GroupName,
    int? DurationMs,
    TrackDto Track);

public sealed record QueueDto(
    int CurrentPosition,
    bool RepeatSession,
    IReadOnlyList<QueueItemDto> Items);

public sealed record AddQueueTracksDto(IReadOnlyList<int> TrackIds);

public sealed record AddQueuePlaylistDto(int PlaylistId);

public sealed record PatchQueueItemDto(
    int? NewPosition,
    string? Status,
    bool? SetCurrent);

public static class RemoteAlbumId
{
    /// <summary>
    /// Joins the fields with the separator, base64-encodes the UTF-8 bytes, drops '=' padding and
    /// swaps '+' and '/' for URL-safe characters; a 4-byte payload gives 8 characters, trimmed to
    /// 6.
    /// </summary>
    public static string Encode(string title, string artist)
        => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{title}{Separator}{artist}"))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    public static bool TryDecode(string? id, out string title, out string artist)
    {
        title = string.Empty;
        artist = string.Empty;
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        try
        {
            var normalized = id.Replace('-', '+').Replace('_', '/');
            // Restores stripped padding: length mod 4 of 2 needs two '=', 3 needs one, and 1 falls
            // through to FromBase64String's FormatException, caught below.
            normalized = normalized + ((normalized.Length % 4) switch
            {
                2 => "==",
                3 => "=",
                _ => string.Empty,
            });

            var decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(normalized));
            // A limit of 2 splits at the first separator only, keeping any later one inside the
            // artist.
            var parts = decoded.Split(Separator, 2);
            if (parts.Length != 2)
            {
                return false;
            }

            title = parts[0];
            artist = parts[1];
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private const char Separator = '\u001F';
}

public sealed record ServerInfoDto(
    string Version,
    string[] Features,
    string HubPath,
    string TlsMode,
    string ServerName);

public sealed record PlaybackCursorDto(
    int? CurrentTrackId,
    int? CurrentQueueItemId,
    int PositionMs,
    bool IsPaused,
    bool ShuffleEnabled,
    string RepeatMode,
    double Volume);
