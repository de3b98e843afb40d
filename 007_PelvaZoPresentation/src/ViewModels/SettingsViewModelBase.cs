/*
 * Holds the observable settings shared by the settings view models, covering notifications, tray,
 * visualizer, playback defaults and audio output, each with the value it has before anything is
 * loaded. It copies a subset of them into a UserPreferences row and reports which playback
 * features the current audio player supports. Derived classes call InitializePlaybackCapabilities
 * with their player and ApplyBaseSettingsTo when saving. The two availability texts are chosen
 * from the capability flags each time they are read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.ViewModels;

public abstract partial class SettingsViewModelBase : ObservableObject
{
    /// <summary>
    /// The generated public properties raise PropertyChanged. All four notification kinds start
    /// enabled.
    /// </summary>
    [ObservableProperty] private bool notifyOnTrackChange = true;
    [ObservableProperty] private bool notifyOnScanComplete = true;
    [ObservableProperty] private bool notifyOnEnrichComplete = true;
    [ObservableProperty] private bool notifyOnError = true;

    [ObservableProperty] private bool showVisualizer;
    [ObservableProperty] private bool showWaveform;
    [ObservableProperty] private bool defaultShuffle;
    [ObservableProperty] private RepeatMode defaultRepeatMode;
    [ObservableProperty] private bool defaultCrossfadeEnabled;
    /// <summary>
    /// Milliseconds, so the default of 2000 means two seconds.
    /// </summary>
    [ObservableProperty] private int defaultCrossfadeDurationMs = 2000;
    /// <summary>
    /// Free-form strings, copied unchanged into the preferences row.
    /// </summary>
    [ObservableProperty] private string defaultTrackTransition = "Silent";
    [ObservableProperty] private string replayGainMode = "off";
    [ObservableProperty] private bool suppressDoubleClickResetPrompt;
    [ObservableProperty] private bool trackActiveSongInQueue = true;
    [ObservableProperty] private bool trackActiveSongInLibrary = true;
    [ObservableProperty] private bool alwaysRevealPlayingSongInLibrary;
    /// <summary>
    /// Exclusive output, the buffer latency and count, and normalization are not copied by
    /// ApplyBaseSettingsTo.
    /// </summary>
    [ObservableProperty] private bool audioOutputExclusive;
    [ObservableProperty] private int audioBufferLatencyMs = 300;
    [ObservableProperty] private int audioBufferCount = 3;
    [ObservableProperty] private bool volumeNormalizationEnabled;
    [ObservableProperty] private bool minimizeToTray;
    [ObservableProperty] private bool closeToTray;

    /// <summary>
    /// Writes the settings this base holds (notifications, tray, visualizer, playback defaults and
    /// active-song tracking) into the preferences row; each side's save writes the rest.
    /// </summary>
    protected void ApplyBaseSettingsTo(UserPreferences prefs)
    {
        prefs.NotifyOnTrackChange              = NotifyOnTrackChange;
        prefs.NotifyOnScanComplete             = NotifyOnScanComplete;
        prefs.NotifyOnEnrichComplete           = NotifyOnEnrichComplete;
        prefs.NotifyOnError                    = NotifyOnError;
        prefs.MinimizeToTray                   = MinimizeToTray;
        prefs.CloseToTray                      = CloseToTray;
        prefs.ShowVisualizer                   = ShowVisualizer;
        prefs.ShowWaveform                     = ShowWaveform;
        prefs.DefaultShuffle                   = DefaultShuffle;
        // The row receives the string from ToDbString, not the enum value.
        prefs.DefaultRepeatMode                = DefaultRepeatMode.ToDbString();
        prefs.DefaultCrossfadeEnabled          = DefaultCrossfadeEnabled;
        prefs.DefaultCrossfadeDurationMs       = DefaultCrossfadeDurationMs;
        prefs.DefaultTrackTransition           = DefaultTrackTransition;
        prefs.ReplayGainMode                   = ReplayGainMode;
        prefs.SuppressDoubleClickResetPrompt   = SuppressDoubleClickResetPrompt;
        prefs.TrackActiveSongInQueue           = TrackActiveSongInQueue;
        prefs.TrackActiveSongInLibrary         = TrackActiveSongInLibrary;
        prefs.AlwaysRevealPlayingSongInLibrary = AlwaysRevealPlayingSongInLibrary;
    }

    /// <summary>
    /// Set only in InitializePlaybackCapabilities and raises no change notification.
    /// </summary>
    public bool GaplessAvailable { get; private set; }
    /// <summary>
    /// Recomputed on every read. Since GaplessAvailable raises no notification, a view sees
    /// whatever value the flag held when it read this.
    /// </summary>
    public string GaplessAvailabilityText => GaplessAvailable
        ? "Gapless requires ready local WAV/FLAC tracks with matching sample rate and channels. When these requirements are unmet, playback uses standard stop/start. Changes apply at the next start or boundary."
        : "Gapless is unavailable with this playback backend. Your saved mode is retained; playback uses standard stop/start.";

    /// <summary>
    /// For a null player, the ?. access yields null, so the comparison with true is false and the
    /// type test also fails. Both flags are then false and both unavailable texts apply.
    /// </summary>
    protected void InitializePlaybackCapabilities(IAudioPlayer audioPlayer)
    {
        ReplayGainAvailable = audioPlayer?.SupportsReplayGain == true;
        // Gapless support is inferred from the player's type, not from a flag on IAudioPlayer.
        GaplessAvailable = audioPlayer is IGaplessAudioPlayer;
    }

    /// <summary>
    /// The protected setter lets derived classes change this after initialization, again without
    /// raising a notification.
    /// </summary>
    public bool ReplayGainAvailable { get; protected set; }
    public string ReplayGainAvailabilityText => ReplayGainAvailable
        ? "Changes apply on the next start or restart. Tagged ReplayGain takes priority over automatic normalization."
        : "ReplayGain is unavailable with this playback backend. The saved mode is retained for supported backends.";
}
