namespace PelvaZo.Domain.Models;

/// <summary>
/// The gain chosen for playback; default means no gain applies.
/// </summary>
public readonly record struct ReplayGainSelection(float? GainDb, float? Peak)
{
    public bool HasGain => GainDb.HasValue;
}
