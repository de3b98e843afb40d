namespace PelvaZo.Services.Events;

/// <summary>A playlist's tracks or settings changed; Change names what happened ("tracks-added", "generated", …).</summary>
public sealed record PlaylistChangedEvent(int PlaylistId, string Change);

/// <summary>A track's stored metadata or play statistics changed.</summary>
public sealed record TrackUpdatedEvent(int TrackId);

/// <summary>Part of the shared remote session changed; Area names it, for example "queue".</summary>
public sealed record RemoteSessionChangedEvent(string Area);

/// <summary>A device token was revoked, so its connections must end.</summary>
public sealed record TokenRevokedEvent(int TokenId);

/// <summary>Playback moved back to the host from the device whose token claims are given.</summary>
public sealed record PlaybackSessionMovedEvent(string? TokenId, string? TokenName, DateTimeOffset MovedAt);

/// <summary>A library scan moved on; the remote server forwards it to hub clients.</summary>
public sealed record LibraryScanProgressEvent(int Processed, int Total, string CurrentFile);
