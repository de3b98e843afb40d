namespace PelvaZo.Services.Events;

/// <summary>Playback moved to the device that owns the given token id and name.</summary>
public sealed record PlaybackSessionMovedEvent(string? OwnerDeviceId, string? OwnerDeviceName, DateTimeOffset UpdatedAt);
