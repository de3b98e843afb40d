/*
 * Holds one album card's data. The summary constructor copies an AlbumSummary into plain settable
 * properties. Only ArtworkPath raises change notifications, so setting it after the card is bound
 * updates the artwork shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Models;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// One album card of the album grid; the artwork path is filled in later, once the album folder's
/// art has been found.
/// </summary>
public partial class AlbumCardViewModel : ObservableObject
{
    /// <summary>
    /// The generated ArtworkPath property also raises a change for HasArtwork, so bindings to
    /// either refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasArtwork))]
    private string? _artworkPath;

    /// <summary>
    /// Leaves the defaults: an empty album and artist, no year and zero tracks.
    /// </summary>
    public AlbumCardViewModel()
    {
    }

    public AlbumCardViewModel(AlbumSummary summary)
    {
        Album = summary.Title;
        Artist = summary.Artist;
        Year = summary.Year;
        TrackCount = summary.TrackCount;
        SampleFilePath = summary.SampleFilePath;
        IsSemanticMatch = summary.IsSemanticMatch;
        // A missing label falls back to the same text as the property initializer.
        SemanticMatchLabel = summary.SemanticMatchLabel ?? "Semantic match";
        SemanticMatchReason = summary.SemanticMatchReason;
    }

    /// <summary>
    /// These auto-properties raise no change notifications, so changing them after binding isn't
    /// shown.
    /// </summary>
    public string Album { get; set; } = string.Empty;
    public string Title => Album;
    public string Artist { get; set; } = string.Empty;
    public int? Year { get; set; }
    public int TrackCount { get; set; }
    public string? SampleFilePath { get; set; }
    public bool IsSemanticMatch { get; set; }
    public string SemanticMatchLabel { get; set; } = "Semantic match";
    public string? SemanticMatchReason { get; set; }

    /// <summary>
    /// Only semantic matches carry the label, e.g. album "Blue" shows as "Blue [Semantic match]".
    /// </summary>
    public string DisplayTitle => IsSemanticMatch ? $"{Album} [{SemanticMatchLabel}]" : Album;
    public bool HasArtwork => !string.IsNullOrWhiteSpace(ArtworkPath);
}
