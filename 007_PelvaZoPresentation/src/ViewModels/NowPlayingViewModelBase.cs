/*
 * Holds the now-playing state a view binds to: track text, playback position, artwork, waveform
 * peaks and a bar display derived from those peaks. A derived class calls UpdateCore when a track
 * starts. That call resets every field, starts the artwork and waveform loads without awaiting
 * them, and raises TrackChanged. Later position updates recompute the time text and the bars from
 * the stored peaks. A generation counter shared by both loads discards results that finish after a
 * newer track has started.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.Services;
using PelvaZo.Services;
using PelvaZo.Services.LocalArtwork;

namespace PelvaZo.Presentation.ViewModels
{
    public abstract partial class NowPlayingViewModelBase : ObservableObject, ITrackChangeSource
    {
        private readonly ILocalArtworkResolver _artworkResolver;
        private readonly IArtworkCacheService _artworkCache;
        private readonly IWaveformService _waveformService;
        private readonly IUiDispatcher _dispatcher;
        private readonly IRemoteModeGate? _remoteModeGate;
        /// <summary>
        /// UpdateCore increments this before starting the loads. Each load reads it synchronously
        /// before its first await, so it captures the new value and writes results only if the
        /// value is still unchanged.
        /// </summary>
        private int _loadGeneration;

        [ObservableProperty]
        private string title = "No track playing";

        [ObservableProperty]
        private string artist = string.Empty;

        [ObservableProperty]
        private string album = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PositionFraction))]
        private double positionSeconds;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PositionFraction))]
        private double durationSeconds = 1;

        [ObservableProperty]
        private string timeDisplay = "0:00 / 0:00";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasArtwork))]
        private string? artworkPath;

        [ObservableProperty]
        private int? rating;

        [ObservableProperty]
        private bool showVisualizer;

        [ObservableProperty]
        private bool showWaveform;

        [ObservableProperty]
        private bool showThemeEffects;

        [ObservableProperty]
        private float[] waveformData = Array.Empty<float>();

        [ObservableProperty]
        private float[] spectrumData = Array.Empty<float>();

        protected NowPlayingViewModelBase(
            ILocalArtworkResolver artworkResolver,
            IArtworkCacheService artworkCache,
            IWaveformService waveformService,
            IUiDispatcher dispatcher,
            IRemoteModeGate? remoteModeGate = null)
        {
            _artworkResolver = artworkResolver;
            _artworkCache = artworkCache;
            _waveformService = waveformService;
            _dispatcher = dispatcher;
            _remoteModeGate = remoteModeGate;
        }

        public bool HasArtwork => !string.IsNullOrWhiteSpace(ArtworkPath);

        /// <summary>
        /// For example, 30 s into a 120 s track gives 0.25. The value is not clamped here;
        /// CreateDisplaySpectrum clamps it to 0..1.
        /// </summary>
        public double PositionFraction => DurationSeconds > 0 ? PositionSeconds / DurationSeconds : 0;

        public event EventHandler<int>? TrackChanged;

        public void ApplyPreferences(bool showVisualizer, bool showWaveform)
        {
            ShowVisualizer = showVisualizer;
            ShowWaveform = showWaveform;
        }

        public void UpdateSpectrum(float[] data)
        {
            // The assignment is queued on the dispatcher and not awaited. The next UpdatePosition
            // or completed waveform load replaces it with bars computed from the peaks.
            _ = _dispatcher.InvokeAsync(() => SpectrumData = data);
        }

        public void Clear()
        {
            Title = "No track playing";
            Artist = string.Empty;
            Album = string.Empty;
            DurationSeconds = 1;
            PositionSeconds = 0;
            TimeDisplay = "0:00 / 0:00";
            ArtworkPath = null;
            Rating = null;
            WaveformData = Array.Empty<float>();
            SpectrumData = Array.Empty<float>();
        }

        protected void UpdateCore(int trackId, string filePath, string title, string artist, string album,
            TimeSpan duration, int? rating)
        {
            Title = title;
            Artist = artist;
            Album = album;
            // A zero or negative length is stored as 1 second.
            DurationSeconds = duration.TotalSeconds > 0 ? duration.TotalSeconds : 1;
            PositionSeconds = 0;
            // The raw duration is formatted here, so a zero-length track shows "0:00 / 0:00" even
            // though DurationSeconds is 1.
            TimeDisplay = $"{FormatTimestamp(TimeSpan.Zero)} / {FormatTimestamp(duration)}";
            ArtworkPath = null;
            Rating = rating;
            WaveformData = Array.Empty<float>();
            SpectrumData = Array.Empty<float>();
            // Neither load is awaited. TrackChanged fires before artwork or peaks arrive, and each
            // load sets its property when it completes, unless a newer track has started.
            _loadGeneration++;
            _ = LoadArtworkAsync(filePath, trackId);
            // A null gate counts as not remote, so the waveform loads. When the gate reports
            // remote, WaveformData stays empty and UpdatePosition produces no bars.
            if (_remoteModeGate?.IsRemote != true)
            {
                _ = LoadWaveformAsync(filePath);
            }
            TrackChanged?.Invoke(this, trackId);
        }

        public void UpdatePosition(TimeSpan position, TimeSpan duration)
        {
            PositionSeconds = position.TotalSeconds;
            DurationSeconds = duration.TotalSeconds > 0 ? duration.TotalSeconds : 1;
            TimeDisplay = $"{FormatTimestamp(position)} / {FormatTimestamp(duration)}";
            // Recomputed on every position tick as 64 bars taken from the stored peaks.
            SpectrumData = CreateDisplaySpectrum(WaveformData, PositionFraction, 64);
        }

        /// <summary>
        /// Changes only the text while dragging; PositionSeconds and the bars keep the playback
        /// position until UpdatePosition runs.
        /// </summary>
        public void UpdateDragPreview(double positionSeconds)
            => TimeDisplay = $"{FormatTimestamp(TimeSpan.FromSeconds(positionSeconds))} / {FormatTimestamp(TimeSpan.FromSeconds(DurationSeconds))}";

        private async Task LoadArtworkAsync(string filePath, int trackId)
        {
            int generation = _loadGeneration;
            try
            {
                // Cover art embedded in the audio file itself wins over a resolved album image.
                string? embedded = await _artworkCache.GetOrExtractEmbeddedArtPathAsync(trackId, filePath);
                // Fallback order is embedded art, then the resolver run on the thread pool, then
                // any cached path for the track id.
                string? artwork = embedded ?? await Task.Run(() => _artworkResolver.ResolveAlbumArt(filePath));
                artwork ??= _artworkCache.GetCachedPath(trackId);
                // A newer track started while this load was awaiting, so its result is dropped.
                if (generation != _loadGeneration)
                {
                    return;
                }
                ArtworkPath = artwork;
            }
            catch
            {
                // A failure clears the artwork only if this load still belongs to the current
                // track.
                if (generation == _loadGeneration)
                {
                    ArtworkPath = null;
                }
            }
        }

        private async Task LoadWaveformAsync(string filePath)
        {
            int generation = _loadGeneration;
            try
            {
                // Asks the service for 250 peak values for the file.
                float[] peaks = await _waveformService.GetPeaksAsync(filePath, 250);
                if (generation != _loadGeneration)
                {
                    return;
                }
                WaveformData = peaks;
                // Bars are built at once from the current position so they appear before the next
                // position tick.
                SpectrumData = CreateDisplaySpectrum(WaveformData, PositionFraction, 64);
            }
            catch
            {
                if (generation != _loadGeneration)
                {
                    return;
                }
                WaveformData = Array.Empty<float>();
                SpectrumData = Array.Empty<float>();
            }
        }

        private static string FormatTimestamp(TimeSpan value)
        {
            // Truncates to whole seconds and never rolls over into hours: 125.9 s shows "2:05",
            // and 3725 s shows "62:05".
            int totalSeconds = (int)value.TotalSeconds;
            return $"{totalSeconds / 60}:{totalSeconds % 60:D2}";
        }

        private static float[] CreateDisplaySpectrum(float[] waveform, double positionFraction, int barCount)
        {
            if (waveform is null || waveform.Length == 0 || barCount <= 0)
            {
                return Array.Empty<float>();
            }

            // With 250 peaks and 64 bars, the window is min(250, max(128, 32)) = 128 and maxStart
            // is 122. At fraction 0.5 the window starts at 61.
            int windowSize = Math.Min(waveform.Length, Math.Max(barCount * 2, 32));
            int maxStart = Math.Max(0, waveform.Length - windowSize);
            int start = (int)Math.Round(Math.Clamp(positionFraction, 0, 1) * maxStart);
            float[] bars = new float[barCount];

            for (int bar = 0; bar < barCount; bar++)
            {
                // In the 128-sample example each bar spans two samples; bar 0 covers 61 and 62.
                // With fewer peaks than bars, for example 10, the ranges overlap, so bars 0 and 1
                // both read sample 0.
                int barStart = start + bar * windowSize / barCount;
                int barEnd = Math.Min(start + windowSize, (int)Math.Ceiling(start + (bar + 1) * windowSize / (double)barCount));
                for (int i = barStart; i < barEnd; i++)
                {
                    // Each bar takes the largest magnitude in its range, so negative peaks count
                    // as well.
                    bars[bar] = Math.Max(bars[bar], Math.Abs(waveform[i]));
                }
            }

            return bars;
        }
    }
}
