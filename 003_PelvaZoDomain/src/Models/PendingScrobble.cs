using System;

namespace PelvaZo.Domain.Models
{
    /// <summary>
    /// Listening report queued until it can be sent; the album, artist, number and duration fields
    /// may stay null when the source lacks them.
    /// </summary>
    public class PendingScrobble
    {
        public int Id { get; set; }
        /// <summary>
        /// Artist and Track start as empty strings, so a new row never holds null for either.
        /// </summary>
        public string Artist { get; set; } = string.Empty;
        public string Track { get; set; } = string.Empty;

        /// <summary>Album the track was played from; populated when known for richer Last.fm history.</summary>
        public string? Album { get; set; }

        /// <summary>Album artist when the source provides it; distinct from <see cref="Artist"/> for compilations.</summary>
        public string? AlbumArtist { get; set; }

        /// <summary>1-based disc/track number from embedded tags when available.</summary>
        public int? TrackNumber { get; set; }

        /// <summary>Track duration in seconds when known from playback context.</summary>
        public int? DurationSeconds { get; set; }

        /// <summary>Stable owner of this queued event. Empty is used only for legacy migrated rows.</summary>
        public string? OwnerAccountKey { get; set; }

        /// <summary>Focused when owned by a session; null for account-level outcomes and legacy migrations.</summary>
        public string? OwnerSessionFingerprint { get; set; }

        public long Timestamp { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
