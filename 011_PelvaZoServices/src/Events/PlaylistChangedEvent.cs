namespace PelvaZo.Services.Events;

/// <summary>A playlist was created, changed or deleted; ChangeKind names what happened ("created", "tracks-added", …).</summary>
public sealed record PlaylistChangedEvent(int PlaylistId, string ChangeKind);
