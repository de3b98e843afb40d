/*
 * Holds the settings state for metadata sources, their API key and test results, Spotify and
 * Last.fm connections, scheduled backups and enrichment rescans, and the mini player. Each
 * annotated field becomes a bindable property through the CommunityToolkit source generator, so
 * the UI can read and write these values and receive change notifications. Status and last-run
 * strings start as readable placeholder text until real values are loaded. When the Spotify
 * connection flag changes, the status texts are either reset or refreshed through a deferred load
 * on the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Data;
using PelvaZo.Hosting;
using PelvaZo.Presentation;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services.Scrobbling;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    /// <summary>
    /// Changing the port also raises a change notification for SpotifyRedirectUri, because that URI
    /// is built from this value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpotifyRedirectUri))]
    private int _spotifyOAuthPort = 29782;

    /// <summary>
    /// Day of the month on which the automated database backup runs. It defaults to the first.
    /// </summary>
    [ObservableProperty]
    private int _automatedDatabaseBackupDayOfMonth = 1;

    [ObservableProperty]
    private string _automatedDatabaseBackupLastRun = "Never";

    /// <summary>
    /// Schedule and time are kept as display strings. The default time "02:00" is in hours and
    /// minutes.
    /// </summary>
    [ObservableProperty]
    private string _enrichmentRescanSchedule = "Off";

    [ObservableProperty]
    private string _enrichmentRescanTime = "02:00";

    [ObservableProperty]
    private string _enrichmentRescanLastRun = "Never";

    [ObservableProperty]
    private bool _miniPlayerAlwaysOnTop = true;

    [ObservableProperty]
    private bool _miniPlayerRememberPosition = true;

    [ObservableProperty]
    private bool _musicBrainzEnabled = true;

    [ObservableProperty]
    private bool _acousticBrainzEnabled = true;

    [ObservableProperty]
    private bool _lastFmEnabled = true;

    [ObservableProperty]
    private bool _geniusEnabled = true;

    [ObservableProperty]
    private bool _discogsEnabled = true;

    [ObservableProperty]
    private bool _acoustIdEnabled = true;

    [ObservableProperty]
    private bool _theAudioDbEnabled = true;

    /// <summary>
    /// These key status strings are only the initial labels shown before any key check runs.
    /// </summary>
    [ObservableProperty]
    private string _lastFmKeyStatus = "Embedded key available";

    [ObservableProperty]
    private string _geniusKeyStatus = "No key configured";

    [ObservableProperty]
    private string _discogsKeyStatus = "Not configured";

    [ObservableProperty]
    private string _acoustIdKeyStatus = "Not configured";

    [ObservableProperty]
    private string _theAudioDbKeyStatus = "Not configured";

    /// <summary>
    /// Test result strings start empty, so nothing is shown until a key test fills them.
    /// </summary>
    [ObservableProperty]
    private string _lastFmTestResult = "";

    [ObservableProperty]
    private string _geniusTestResult = "";

    [ObservableProperty]
    private string _discogsTestResult = "";

    [ObservableProperty]
    private string _acoustIdTestResult = "";

    [ObservableProperty]
    private string _theAudioDbTestResult = "";

    [ObservableProperty]
    private string _spotifyClientIdStatus = "Not configured";

    [ObservableProperty]
    private string _spotifyConnectionStatus = "Not connected";

    /// <summary>
    /// Changes to this flag go through OnIsSpotifyConnectedChanged below, which keeps the dependent
    /// status texts in step.
    /// </summary>
    [ObservableProperty]
    private bool _isSpotifyConnected;

    [ObservableProperty]
    private bool _isSpotifyConnecting;

    [ObservableProperty]
    private bool _enableLastFmScrobbling;

    [ObservableProperty]
    private string _lastFmScrobblingStatus = "Not connected";

    [ObservableProperty]
    private bool _isLastFmAuthenticated;

    [ObservableProperty]
    private bool _isLastFmAuthenticating;

    public string SpotifyRedirectUri => $"http://127.0.0.1:{_spotifyOAuthPort}/spotify-callback/";

    /// <summary>
    /// Fixed catalog of twelve sources, each with a default enabled state. Nothing here keeps these
    /// IsEnabled values in step with the per-source boolean flags above.
    /// </summary>
    public ObservableCollection<MetadataSource> AvailableSources { get; } =
    [
        new() { Name = "MusicBrainz", Description = "Open music encyclopedia with comprehensive music metadata (artist, album, genre).", IsEnabled = true },
        new() { Name = "Last.fm", Description = "Track metadata, scrobbling stats, tags, and biography.", IsEnabled = true },
        new() { Name = "Spotify", Description = "Official Spotify catalog (track/album/artist id,genres, popularity).", IsEnabled = false },
        new() { Name = "Genius", Description = "Synced lyrics and full artist biographies via LRCLIB (free, no key required).", IsEnabled = true },
        new() { Name = "Discogs", Description = "Release metadata including labels, catalog numbers, and credits.", IsEnabled = true },
        new() { Name = "AcoustID", Description = "Acoustic fingerprinting for precise track matching.", IsEnabled = false },
        new() { Name = "TheAudioDB", Description = "Rich artwork, artist images, and album art from The AudioDB.", IsEnabled = true },
        new() { Name = "ACRCloud", Description = "Commercial acoustic recognition service (fee-based).", IsEnabled = false },
        new() { Name = "ACRStudio", Description = "Studio-grade acoustic fingerprinting service (fee-based).", IsEnabled = false },
        new() { Name = "AcousticBrainz", Description = "Crowdsourced open data on acoustic features and music classification.", IsEnabled = false },
        new() { Name = "Entigraph", Description = "Specialized music industry database with recording and track metadata.", IsEnabled = false },
        new() { Name = "Musixmatch", Description = "Largest library of licensed lyrics, time-synced for karaoke experiences.", IsEnabled = false }
    ];

    /// <summary>
    /// Generated-property hook that runs after IsSpotifyConnected has been given a new value.
    /// </summary>
    partial void OnIsSpotifyConnectedChanged(bool value)
    {
        // The inverse property depends on this flag, so binding consumers must be told it changed
        // too.
        OnPropertyChanged(nameof(IsSpotifyNotConnected));
        // On disconnect, both status texts are reset to their defaults right away, with no service
        // call.
        if (!value)
        {
            SpotifyConnectionStatus = "Not connected";
            SpotifyClientIdStatus = "Not configured";
        }
        else
        {
            // On connect, the status load is posted to run later on the UI thread, and its task is
            // discarded, so this handler returns without waiting.
            Dispatcher.UIThread.Post(() => _ = LoadSpotifyConnectionStatusAsync());
        }
    }
}
