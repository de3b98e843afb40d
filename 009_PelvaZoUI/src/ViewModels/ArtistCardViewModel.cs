/*
 * Presents one artist summary as a card whose thumbnail is found in the background. When a sample
 * file path exists, the constructor starts ResolveAsync without awaiting it. That work runs on the
 * thread pool under a semaphore shared by all cards, and the finished bitmap is assigned on the
 * WPF dispatcher, which raises change notices for ArtworkPath and HasArtwork. DisplayName appends
 * the semantic-match label, or its default text, only for semantic matches.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Models;
using PelvaZo.Services.LocalArtwork;

namespace PelvaZo.UI.ViewModels;

public partial class ArtistCardViewModel : ObservableObject
{
    /// <summary>
    /// Static, so at most eight cards resolve artwork at once; the others wait in WaitAsync.
    /// </summary>
    private static readonly SemaphoreSlim _throttle = new(8, 8);
    private readonly ArtistSummary _summary;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasArtwork))]
    private BitmapSource? artworkPath;

    public string Name => _summary.Name;
    public string DisplayName => _summary.IsSemanticMatch
        ? $"{_summary.Name} [{SemanticMatchLabel}]"
        : _summary.Name;
    public int AlbumCount => _summary.AlbumCount;
    public int TrackCount => _summary.TrackCount;
    public bool IsSemanticMatch => _summary.IsSemanticMatch;
    public string SemanticMatchLabel => _summary.SemanticMatchLabel ?? "Semantic match";
    public string? SemanticMatchReason => _summary.SemanticMatchReason;
    public ArtistSummary Summary => _summary;
    public bool HasArtwork => ArtworkPath is not null;

    public ArtistCardViewModel(ArtistSummary summary, ILocalArtworkResolver resolver)
    {
        _summary = summary;
        // Without a sample file no lookup starts, and HasArtwork stays false.
        if (summary.SampleFilePath is { } sampleFilePath)
            _ = ResolveAsync(sampleFilePath, resolver);
    }

    private async Task ResolveAsync(string filePath, ILocalArtworkResolver resolver)
    {
        await _throttle.WaitAsync();
        try
        {
            var bitmap = await Task.Run<BitmapSource?>(() =>
            {
                // Resolve a three-tier art chain:
                // 1. Folder file in the artist folder
                // 2. Embedded tag art of the sample file
                // 3. Sample artwork URL
                var albumDir = Path.GetDirectoryName(filePath);
                // For a sample path such as /music/Artist/Album/track.flac, the album folder is
                // /music/Artist/Album and the artist folder is /music/Artist. A file too near the
                // root yields null here, and the card gets no artwork.
                if (albumDir is null) return null;

                var artistDir = Path.GetDirectoryName(albumDir);
                if (artistDir is null) return null;

                var localPath = resolver.ResolveArtistArt(artistDir, _summary.Name);
                if (localPath is not null)
                    return LoadAndFreeze(localPath, decodeWidth: 80);

                var embeddedBytes = resolver.ExtractEmbeddedArtBytes(filePath);
                if (embeddedBytes is not null)
                    return LoadFromBytes(embeddedBytes, decodeWidth: 80);

                if (_summary.SampleArtworkUrl is { } sampleUrl)
                    return LoadAndFreeze(sampleUrl, decodeWidth: 80);

                return null;
            });

            if (bitmap is not null)
            {
                // Only a found bitmap is assigned, and only on the UI thread, because the property
                // raises change notices that the view is bound to.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                    ArtworkPath = bitmap);
            }
        }
        finally
        {
            // Released in finally so that a failing lookup cannot hold one of the eight slots for
            // good.
            _throttle.Release();
        }
    }

    private static BitmapSource? LoadAndFreeze(string pathOrUrl, int decodeWidth)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(pathOrUrl, UriKind.Absolute);
            // OnLoad decodes fully during EndInit, and Freeze makes the bitmap read-only so it can
            // pass from the worker thread to the dispatcher. Any load error returns null instead.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.DecodePixelWidth = decodeWidth;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    private static BitmapSource? LoadFromBytes(byte[] data, int decodeWidth)
    {
        try
        {
            using var stream = new MemoryStream(data);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = stream;
            // OnLoad reads the whole stream before the using block disposes it.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.DecodePixelWidth = decodeWidth;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }
}
