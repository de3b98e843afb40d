#region snippet_SessionState
namespace PelvaZo.Remote.Contracts;

/// <summary>A track play event uploaded by a remote client.</summary>
/// <param name="PlayedAtUtc">The UTC moment playback started (null =
/// endpoint time).</param>
/// <param name="PlayDurationMs">The milliseconds actually played (1..86,400,000,
/// null = 0).</param>
/// <param name="WasCompleted">Whether playback reached the natural end.</param>
/// <param name="WasSkipped">Whether playback was skipped.</param>
/// <param name="IsFinal">Whether this is the final upload for a listening
/// (false = incremental progress upload).</param>
/// <param name="PlaylistId">The playlist the track was played from, or null
/// when unknown.</param>
public sealed record PlayEventDto(
    DateTime? PlayedAtUtc,
    int? PlayDurationMs,
    bool WasCompleted,
    bool WasSkipped,
    bool? IsFinal = null,
    int? PlaylistId = null);
#endregion
