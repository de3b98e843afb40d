/*
 * Names the three states an audio player can be in.
 */
namespace PelvaZo.Domain.Enums;

public enum AudioPlayerState
{
    Stopped,
    Playing,
    Paused
}
