/*
 * Holds observable settings state for the settings view model. It covers test-result text for
 * external metadata services, Spotify and Last.fm connection state, favorites export options,
 * forced offline mode and remote server options. Every property is a partial property marked
 * [ObservableProperty], so the CommunityToolkit.Mvvm source generator supplies its storage and
 * raises PropertyChanged when a new value is assigned.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using System.Net.Sockets;
using PelvaZo.Remote.Server;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;

namespace PelvaZo.UI.ViewModels
{
    public partial class SettingsViewModel : SettingsViewModelBase
    {
        // Geniusテスト結果プロパティ
        [ObservableProperty]
        public partial string GeniusTestResult { get; set; }

        // Discogsテスト結果プロパティ
        [ObservableProperty]
        public partial string DiscogsTestResult { get; set; }

        // AcoustID テスト結果プロパティ
        [ObservableProperty]
        public partial string AcoustIdTestResult { get; set; }

        // TheAudioDB テスト結果プロパティ
        [ObservableProperty]
        public partial string TheAudioDbTestResult { get; set; }

        // Spotify generic status messages (Client ID validation, connection status, etc.)
        [ObservableProperty]
        public partial string SpotifyClientIdStatus { get; set; }

        /// <summary>
        /// Connection status has its own property, apart from SpotifyClientIdStatus, so a
        /// connection message does not overwrite client ID validation text.
        /// </summary>
        [ObservableProperty]
        public partial string SpotifyConnectionStatus { get; set; }

        /// <summary>
        /// Connected and connecting are tracked as two independent flags rather than one state
        /// value.
        /// </summary>
        [ObservableProperty]
        public partial bool IsSpotifyConnected { get; set; }

        [ObservableProperty]
        public partial bool IsSpotifyConnecting { get; set; }

        /// <summary>
        /// Assigning a new port also raises PropertyChanged for SpotifyRedirectUri, so bindings to
        /// that value re-read it whenever the port changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SpotifyRedirectUri))]
        public partial int SpotifyOAuthPort { get; set; }

        // Last.fm Settings
        [ObservableProperty]
        public partial bool EnableLastFmScrobbling { get; set; }

        [ObservableProperty]
        public partial string LastFmScrobblingStatus { get; set; }

        /// <summary>
        /// Mirrors the Spotify pair: one flag for the finished authenticated state and one for an
        /// attempt in progress.
        /// </summary>
        [ObservableProperty]
        public partial bool IsLastFmAuthenticated { get; set; }

        [ObservableProperty]
        public partial bool IsLastFmAuthenticating { get; set; }

        [ObservableProperty]
        public partial string LastFmSharedSecretStatus { get; set; }

        // Favorites Export Settings
        [ObservableProperty]
        public partial bool FavoritesAutoExportEnabled { get; set; }

        /// <summary>
        /// This is the one nullable string in this declaration, so an unset export path can be held
        /// as null rather than as text.
        /// </summary>
        [ObservableProperty]
        public partial string? FavoritesAutoExportPath { get; set; }

        [ObservableProperty]
        public partial bool FavoritesExportUseRelativePaths { get; set; }

        // Offline Mode Settings
        [ObservableProperty]
        public partial bool ForcedOfflineMode { get; set; }
        
        // Remote Server Settings
        [ObservableProperty]
        public partial bool RemoteServerEnabled { get; set; }

        /// <summary>
        /// Bind mode is a plain string with no fixed set of allowed values in this declaration.
        /// </summary>
        [ObservableProperty]
        public partial string RemoteServerBindMode { get; set; }

        [ObservableProperty]
        public partial int RemoteServerPort { get; set; }

        [ObservableProperty]
        public partial bool RemoteServerAdvertiseMdns { get; set; }

        [ObservableProperty]
        public partial string RemoteServerToken { get; set; }

        [ObservableProperty]
        public partial bool RemoteServerTokenRevealed { get; set; }

        [ObservableProperty]
        public partial string RemoteServerStatus { get; set; }

        /// <summary>
        /// TLS mode is also a free-form string and is stored separately from the certificate
        /// fingerprint and the user certificate path.
        /// </summary>
        [ObservableProperty]
        public partial string RemoteServerTlsMode { get; set; }

        [ObservableProperty]
        public partial string RemoteServerCertFingerprint { get; set; }

        [ObservableProperty]
        public partial string RemoteServerUserCertPath { get; set; }

        [ObservableProperty]
        public partial string RemoteServerUserCertPassword { get; set; }

        [ObservableProperty]
        public partial bool RemoteServerTrustForwardedHeaders { get; set; }

        [ObservableProperty]
        public partial string RemoteServerForwardedHeadersKnownNetworks { get; set; }

        [ObservableProperty]
        public partial string RemoteServerPublicEndpoint { get; set; }
    }
}
