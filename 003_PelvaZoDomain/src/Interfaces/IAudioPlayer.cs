using System;
using System.Threading.Tasks;
using PelvaZo.Domain.Enums;

namespace PelvaZo.Domain.Interfaces
{
    /// <summary>
    /// Audio playback engine — plays PCM, extracts FFT, manages equalizer.
    /// </summary>
    public interface IAudioPlayer : IDisposable
    {
        /// <summary>
        /// State has no setter on this interface, so a caller holding an IAudioPlayer can change it
        /// only by calling the playback methods such as PlayAsync, PrepareAsync, Pause, Resume or
        /// Stop.
        /// </summary>
        AudioPlayerState State { get; }

        /// <summary>
        /// Output volume (0.0 to 1.0).
        /// </summary>
        float Volume { get; set; }

        /// <summary>
        /// Current playback position within the current track.
        /// </summary>
        TimeSpan Position { get; }

        /// <summary>
        /// Duration of the current track being played.
        /// </summary>
        TimeSpan Duration { get; }

        /// <summary>
        /// Whether the equalizer is enabled.
        /// </summary>
        bool EqualizerEnabled { get; set; }

        /// <summary>
        /// Whether volume normalization is enabled.
        /// </summary>
        bool VolumeNormalizationEnabled { get; set; }

        /// <summary>
        /// Whether ReplayGain loudness normalization is enabled.
        /// </summary>
        bool ReplayGainEnabled { get; set; }

        /// <summary>
        /// Whether this player supports ReplayGain.
        /// </summary>
        bool SupportsReplayGain => false;

        /// <summary>
        /// ReplayGain mode string.
        /// </summary>
        string ReplayGainMode { get; set; }

        /// <summary>
        /// Set ReplayGain values for the current track/album.
        /// </summary>
        void SetReplayGainValues(float? trackGainDb, float? trackPeak, float? albumGainDb, float? albumPeak, bool isSequentialAlbumPlay);

        /// <summary>
        /// Fires during playback with the current position, used to update the player bar.
        /// </summary>
        event EventHandler<TimeSpan>? PositionChanged;

        /// <summary>
        /// Fires when the current track ends.
        /// </summary>
        event EventHandler? TrackEnded;

        /// <summary>
        /// Fires when playback hits an unrecoverable error.
        /// </summary>
        event EventHandler<PlaybackErrorEventArgs>? PlaybackError;

        /// <summary>
        /// Fires when new FFT data is available.
        /// </summary>
        event EventHandler<float[]>? FftDataAvailable;

        /// <summary>
        /// Load and play an audio file from the beginning.
        /// </summary>
        /// <param name="filePath">Full path to the audio file.</param>
        /// <param name="fileFormat">Optional format hint (e.g. "WAV", "FLAC").</param>
        Task PlayAsync(string filePath, string? fileFormat = null);

        /// <summary>
        /// Load and play an audio file starting from a specific position.
        /// </summary>
        /// <param name="filePath">Full path to the audio file.</param>
        /// <param name="startPosition">Position to start playback from.</param>
        /// <param name="fileFormat">Optional format hint (e.g. "WAV", "FLAC").</param>
        Task PlayFromPositionAsync(string filePath, TimeSpan startPosition, string? fileFormat = null);

        /// <summary>
        /// Prepare playback without starting it.
        /// </summary>
        Task PrepareAsync(string filePath, TimeSpan startPosition, string? fileFormat = null);

        /// <summary>
        /// Pause playback.
        /// </summary>
        void Pause();

        /// <summary>
        /// Resume playback after pause.
        /// </summary>
        void Resume();

        /// <summary>
        /// Stop playback completely.
        /// </summary>
        void Stop();

        /// <summary>
        /// Jump to a specific position in the current track.
        /// </summary>
        void Seek(TimeSpan position);

        /// <summary>
        /// Set the equalizer gain for a specific band.
        /// </summary>
        void SetEqualizerBand(int bandIndex, float gainDb);

        /// <summary>
        /// Set all equalizer band gains at once.
        /// </summary>
        void SetEqualizerBands(float[] gains);

        /// <summary>
        /// Get the current equalizer gain for a specific band.
        /// </summary>
        float GetEqualizerBand(int bandIndex);

        /// <summary>
        /// Whether this player supports PlayFromPositionAsync.
        /// </summary>
        bool SupportsUrlPlayback { get; }
    }
}
