using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Models;
using PelvaZo.Services.LocalArtwork;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PelvaZo.UI.ViewModels;

public partial class AlbumCardViewModel : ObservableObject
{
    private readonly AlbumSummary _summary;

    // Throttles concurrent artwork I/O when a large list is rebound.
    private static readonly SemaphoreSlim _throttle = new(8, 8);

    public string Title => _summary.Title;
    public string DisplayTitle => _summary.IsSemanticMatch
        ? $"{_summary.Title} [{SemanticMatchLabel}]"
        : _summary.Title;
    public string Artist => _summary.Artist;
    public int? Year => _summary.Year;
    public int TrackCount => _summary.TrackCount;
    public bool IsSemanticMatch => _summary.IsSemanticMatch;
    /// <summary>
    /// Falls back to a default label when the summary has none.
    /// </summary>
    public string SemanticMatchLabel => _summary.SemanticMatchLabel ?? "Semantic match";
    public string SemanticMatchReason => _summary.SemanticMatchReason;
    public AlbumSummary Summary => _summary;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasArtwork))]
    private BitmapSource? artworkPath;

    public bool HasArtwork => ArtworkPath is not null;

    /// <summary>Synchronous path — used as fallback when no resolver is available.</summary>
    public AlbumCardViewModel(AlbumSummary summary)
    {
        _summary = summary;
    }

    /// <summary>
    /// Async path — loads artwork off the UI thread with throttling.
    /// Local sources (folder art, embedded tag bytes) are tried first;
    /// the remote sample URL is the last resort.
    /// </summary>
    public AlbumCardViewModel(AlbumSummary summary, ILocalArtworkResolver resolver)
    {
        _summary = summary;
        if (summary.SampleFilePath is { } path)
            _ = ResolveAsync(path, resolver);
    }

    private async Task ResolveAsync(string filePath, ILocalArtworkResolver resolver)
    {
        await _throttle.WaitAsync();
        try
        {
            // Move all I/O (including embedded tag extraction) to the thread pool.
            var loaded = await Task.Run<BitmapSource?>(() =>
            {
                var directory = Path.GetDirectoryName(filePath);
                // Null for a root or empty path; no lookup is tried then.
                if (directory is null) return null;

                // 1. Local folder image (cover.jpg etc.)
                var local = resolver.ResolveAlbumArtFromFolder(directory);
                if (local is not null)
                    return LoadAndFreeze(local, 136);

                // 2. Embedded tag artwork bytes — no temp file needed.
                var embedded = resolver.ExtractEmbeddedArtBytes(filePath);
                if (embedded is not null)
                    return LoadFromBytes(embedded, 136);

                // 3. Remote sample image URL — true fallback.
                if (_summary.SampleArtworkUrl is { } url)
                    return LoadAndFreeze(url, 136);

                return null;
            });

            if (loaded is not null)
                await Application.Current.Dispatcher.InvokeAsync(() => ArtworkPath = loaded);
        }
        finally
        {
            // Released in finally so a failed load never leaks a slot and stalls the other cards.
            _throttle.Release();
        }
    }

    /// <summary>
    /// Loads a local file path or http/https URL as a frozen BitmapImage at the
    /// given pixel width. Frozen = safe to pass to the UI thread.
    /// </summary>
    private static BitmapSource? LoadAndFreeze(string pathOrUrl, int decodeWidth)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // Must be an absolute URI; a relative path throws and yields null.
            bmp.UriSource = new Uri(pathOrUrl, UriKind.Absolute);
            // OnLoad decodes fully in EndInit, so the bitmap no longer needs its source and can be
            // frozen.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.DecodePixelWidth = decodeWidth;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// Decodes artwork from a raw byte array into a frozen BitmapImage.
    /// The stream is fully consumed before the method returns.
    /// </summary>
    private static BitmapSource? LoadFromBytes(byte[] data, int decodeWidth)
    {
        try
        {
            using var ms = new MemoryStream(data);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // Disposing the stream after return is fine because OnLoad has already read it all.
            bmp.StreamSource = ms;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.DecodePixelWidth = decodeWidth;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }
}
