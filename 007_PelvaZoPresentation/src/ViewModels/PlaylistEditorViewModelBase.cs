/*
 * Abstract base class holding the bindable state of a playlist editor: the playlist's identity and
 * name, its description and save status, learned-preference and library-expansion progress,
 * excluded-track count and Spotify resync status. The CommunityToolkit source generator turns each
 * [ObservableProperty] field into a public property that raises PropertyChanged. Derived Has...
 * flags are refreshed through NotifyPropertyChangedFor, and changing Description clears the
 * description save status.
 */
#nullable enable

using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaZo.Presentation.ViewModels
{
    public abstract partial class PlaylistEditorViewModelBase : ObservableObject
    {
        [ObservableProperty]
        private int playlistId;

        [ObservableProperty]
        private string playlistName = string.Empty;

        [ObservableProperty]
        private string editablePlaylistName = string.Empty;

        /// <summary>
        /// Setting this message also raises change notification for
        /// HasDescriptionSaveStatusMessage; without that, bindings to the flag would keep showing
        /// the old visibility.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasDescriptionSaveStatusMessage))]
        private string descriptionSaveStatusMessage = string.Empty;

        [ObservableProperty]
        private string? description;

        [ObservableProperty]
        private bool isDynamic;

        [ObservableProperty]
        private string? aiGeneratedProviderName;

        [ObservableProperty]
        private bool isRefreshingLearnedPreferences;

        [ObservableProperty]
        private string learnedPreferenceStatusMessage = string.Empty;

        [ObservableProperty]
        private string learnedTasteProfileSummary = string.Empty;

        [ObservableProperty]
        private bool isRefreshingLibraryExpansionRecommendations;

        [ObservableProperty]
        private string libraryExpansionStatusMessage = string.Empty;

        [ObservableProperty]
        private string libraryExpansionSummary = string.Empty;

        [ObservableProperty]
        private bool isLibraryExpansionGenerationRunning;

        /// <summary>
        /// Changes to the count also notify HasExcludedTracks, which is computed from it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasExcludedTracks))]
        private int excludedTrackCount;

        [ObservableProperty]
        private bool isSpotifyLinked;

        [ObservableProperty]
        private bool isResyncingSpotifyPlaylist;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSpotifyResyncStatusMessage))]
        private string spotifyResyncStatusMessage = string.Empty;

        /// <summary>
        /// True only for positive counts, so zero or a negative value reads as no exclusions.
        /// </summary>
        public bool HasExcludedTracks => ExcludedTrackCount > 0;

        /// <summary>
        /// Whitespace-only text counts as no message, so an empty-looking status stays hidden.
        /// </summary>
        public bool HasDescriptionSaveStatusMessage =>
            !string.IsNullOrWhiteSpace(DescriptionSaveStatusMessage);

        public bool HasSpotifyResyncStatusMessage =>
            !string.IsNullOrWhiteSpace(SpotifyResyncStatusMessage);

        /// <summary>
        /// The generated setter calls this hook after Description takes a new value, so any save
        /// status left from an earlier save is cleared once the text is edited again.
        /// </summary>
        partial void OnDescriptionChanged(string? value)
        {
            DescriptionSaveStatusMessage = string.Empty;
        }

    }
}
