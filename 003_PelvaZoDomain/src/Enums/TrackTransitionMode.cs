namespace PelvaZo.Domain.Enums;

/// <summary>
/// Silent has value zero, so it is the default mode.
/// </summary>
public enum TrackTransitionMode
{
    Silent,     // Normal: silence between tracks
    Crossfade,  // Seamless dual-track crossfade
    Gapless     // No gap, hard cut (may have small delay due to buffer)
}
