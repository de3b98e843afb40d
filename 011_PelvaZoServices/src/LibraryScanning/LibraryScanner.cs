/*
 * Scans library folders into the database. ScanFolderAsync finds the folder by path or registers
 * it, RescanFolderAsync loads one by id, and both pass the same context to ScanAsync. ScanAsync
 * lists the audio files, pairs them with the folder's stored tracks by path, and sends each
 * through TryReadAsync, which hashes the file and copies extracted tags onto the track through
 * Apply when forced or when the hash has changed. RescanTracksAsync forces a re-read of chosen
 * tracks whose files still exist. One context serves a whole scan, and changes are saved in
 * batches and once at the end.
 */
using System.IO.Abstractions;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.Events;
using PelvaZo.Services.MetadataEnrichment;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.LibraryScanning;

/// <summary>
/// The program's own library scan: walks an enabled library folder, reads each audio file's tags
/// through IMetadataExtractor and writes the tracks into the database. A file whose content hash
/// is unchanged since the last scan keeps its stored tags; tracks whose file has gone are kept
/// and marked missing. The tracks a scan adds go to the enrichment queue when the preferences
/// enrich on scan.
/// </summary>
public sealed class LibraryScanner(
    IDbContextFactory<PelvaZoDbContext> factory,
    IMetadataExtractor extractor,
    FileHashService hashes,
    IFileSystem fileSystem,
    ILogger<LibraryScanner> logger,
    IDomainEventBus? bus = null,
    IEnrichmentQueueService? enrichmentQueue = null) : ILibraryScanner
{
    /// <summary>
    /// Marks the genres Apply wrote from file tags; Apply removes and re-adds only rows with this
    /// source, so genre rows stored under any other value are never replaced by a scan.
    /// </summary>
    private const string TagSource = "Tags";
    /// <summary>
    /// With 450 files, pending changes are saved after files 200 and 400, and the final save writes
    /// the last 50 together with the folder's scan stats.
    /// </summary>
    private const int SaveBatchSize = 200;

    /// <summary>
    /// Only files whose extension is in this set are scanned, compared without regard to case, so
    /// ".FLAC" counts; any other file never becomes a track.
    /// </summary>
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".flac", ".m4a", ".aac", ".ogg", ".oga", ".opus", ".wav", ".wma", ".aif", ".aiff",
        ".ape", ".wv", ".mpc", ".alac",
    };

    public async Task ScanFolderAsync(
        string folderPath, IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The path is made full so a relative argument still matches a stored folder; the lookup
        // also accepts the path exactly as given.
        var fullPath = fileSystem.Path.GetFullPath(folderPath);
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var folder = await db.LibraryFolders
            .FirstOrDefaultAsync(f => f.FolderPath == fullPath || f.FolderPath == folderPath, cancellationToken)
            .ConfigureAwait(false);
        if (folder is null)
        {
            // A new folder is created enabled so ScanAsync scans it, and it is saved at once so it
            // has its Id before new tracks copy it into LibraryFolderId.
            var now = DateTime.UtcNow;
            // The trailing separator is trimmed first because GetFileName of a path ending in a
            // separator returns an empty string.
            folder = new LibraryFolder
            {
                FolderPath = fullPath,
                FolderName = fileSystem.Path.GetFileName(fullPath.TrimEnd(fileSystem.Path.DirectorySeparatorChar)),
                IsEnabled = true,
                CreatedAt = now,
                UpdatedAt = now,
            };
            db.LibraryFolders.Add(folder);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        await ScanAsync(db, folder, progress, cancellationToken).ConfigureAwait(false);
    }

    public async Task RescanFolderAsync(
        int libraryFolderId, IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Unlike ScanFolderAsync, an unknown id is never registered; it throws.
        var folder = await db.LibraryFolders.FirstOrDefaultAsync(f => f.Id == libraryFolderId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Library folder {libraryFolderId} does not exist.");
        await ScanAsync(db, folder, progress, cancellationToken).ConfigureAwait(false);
    }

    public async Task<int> RescanTracksAsync(
        IReadOnlyList<int> trackIds, IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Genres and ProcessingStatus are loaded because TryReadAsync and Apply change both; ids
        // not in the database are skipped, so the progress total is the number of tracks found,
        // not requested.
        var tracks = await db.Tracks.Include(t => t.Genres).Include(t => t.ProcessingStatus)
            .Where(t => trackIds.Contains(t.Id)).ToListAsync(cancellationToken).ConfigureAwait(false);
        var synced = 0;
        var processed = 0;
        foreach (var track in tracks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A track whose file is gone is neither read nor marked missing here, only counted in
            // progress. With three ids, one missing file and one unreadable file, the method
            // returns 1.
            if (fileSystem.File.Exists(track.FilePath)
                && await TryReadAsync(track, track.FilePath, force: true, cancellationToken).ConfigureAwait(false))
                synced++;
            progress?.Report(new ScanProgress(++processed, tracks.Count, track.FilePath));
        }
        // Nothing is saved until every listed track has been read.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return synced;
    }

    /// <summary>
    /// A disabled folder is left alone.
    /// </summary>
    private async Task ScanAsync(
        PelvaZoDbContext db, LibraryFolder folder, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        // A disabled folder gets no progress reports, no track changes and no scan stats.
        if (!folder.IsEnabled) return;
        // Each step also goes on the event bus, so a remote server hosted beside the scan can pass it on.
        progress = new ScanProgressTee(progress, bus);
        // Files come from every subfolder, sorted ordinally so each scan walks them in the same
        // order, and are materialised so the total is known for progress.
        var files = fileSystem.Directory
            .EnumerateFiles(folder.FolderPath, "*", SearchOption.AllDirectories)
            .Where(f => AudioExtensions.Contains(fileSystem.Path.GetExtension(f)))
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
        // Keys ignore case; when two stored tracks share a path differing only in case, only the
        // first enters the map and the others are neither re-read nor marked missing.
        var existing = (await db.Tracks.Include(t => t.Genres).Include(t => t.ProcessingStatus)
                .Where(t => t.LibraryFolderId == folder.Id).ToListAsync(ct).ConfigureAwait(false))
            .GroupBy(t => t.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        progress?.Report(new ScanProgress(0, files.Count, string.Empty));
        var added = new List<Track>();
        var processed = 0;
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            // Remove takes each matched track out of the map, so whatever remains after the loop
            // has no file. A new file that can't be read gets no row and is tried again on the
            // next scan.
            if (!existing.Remove(file, out var track))
            {
                track = new Track { LibraryFolderId = folder.Id, FilePath = file, CreatedAt = DateTime.UtcNow };
                if (await TryReadAsync(track, file, force: true, ct).ConfigureAwait(false))
                {
                    db.Tracks.Add(track);
                    added.Add(track);
                }
            }
            else
            {
                // Unforced, an unchanged hash only refreshes the status; the result is ignored, so
                // an existing track whose file can't be read keeps its old data.
                await TryReadAsync(track, file, force: false, ct).ConfigureAwait(false);
            }

            processed++;
            // Counting every file, read or not, keeps batch saves on multiples of SaveBatchSize.
            if (processed % SaveBatchSize == 0)
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            progress?.Report(new ScanProgress(processed, files.Count, file));
        }

        // Tracks left over no longer have a file under the folder.
        foreach (var gone in existing.Values)
        {
            // EnsureStatus creates a status when absent, so every track left over ends with
            // FileExists false; the track row itself stays.
            var status = EnsureStatus(gone);
            status.FileExists = false;
            status.UpdatedAt = DateTime.UtcNow;
        }

        folder.LastScannedAt = DateTime.UtcNow;
        // Counts all audio files found, including those that could not be read.
        folder.LastScanFileCount = files.Count;
        folder.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        // Runs after the final save, since new tracks only get their Ids once stored; only tracks
        // added in this scan are queued, not changed ones.
        if (enrichmentQueue is not null && added.Count > 0
            && await db.IsAutoEnrichOnScanEnabledAsync(ct).ConfigureAwait(false))
            await enrichmentQueue.EnqueueRangeAsync(added.Select(t => t.Id).ToList()).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the file onto the track. Returns false when the file can't be read; the track is then
    /// left as it was. Without force, an unchanged hash skips the tag read.
    /// </summary>
    private async Task<bool> TryReadAsync(Track track, string path, bool force, CancellationToken ct)
    {
        try
        {
            // The hash is taken before anything else; if hashing throws, the track and its status
            // stay untouched.
            var hash = await hashes.ComputeHashAsync(path, ct).ConfigureAwait(false);
            var status = EnsureStatus(track);
            var now = DateTime.UtcNow;
            status.FileExists = true;
            status.LastVerifiedAt = now;
            status.UpdatedAt = now;
            // Status timestamps and FileExists are refreshed even when the tag read is skipped.
            // Force makes RescanTracksAsync re-read files whose content is unchanged.
            if (!force && status.FileHash == hash) return true;

            // FileHash is stored only after Extract succeeds, so a failed read keeps the old hash
            // and the next scan reads the file again.
            var metadata = extractor.Extract(path);
            status.FileHash = hash;
            Apply(track, metadata, now);
            track.FileSizeBytes = fileSystem.FileInfo.New(path).Length;
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through; any other failure is logged and reported as false.
            logger.LogWarning(ex, "Skipping unreadable file {FilePath}", path);
            return false;
        }
    }

    /// <summary>
    /// Attaches a new status to the track the first time it is needed, so later calls reuse the
    /// same object.
    /// </summary>
    private static TrackProcessingStatus EnsureStatus(Track track) =>
        track.ProcessingStatus ??= new TrackProcessingStatus { CreatedAt = DateTime.UtcNow };

    private static void Apply(Track track, TrackMetadata m, DateTime now)
    {
        track.Title = m.Title;
        track.Artist = m.Artist;
        track.Album = m.Album;
        track.AlbumArtist = m.AlbumArtist;
        track.Year = m.Year;
        track.TrackNumber = m.TrackNumber;
        track.DiscNumber = m.DiscNumber;
        track.DurationMs = m.DurationMs;
        track.Bitrate = m.Bitrate;
        track.SampleRate = m.SampleRate;
        track.FileFormat = m.FileFormat;
        // A BPM is kept when the tags have none; every other field here is overwritten, with null
        // where the tags lack it.
        track.Bpm = m.Bpm ?? track.Bpm;
        track.ReplayGainTrackGain = m.ReplayGainTrackGain;
        track.ReplayGainTrackPeak = m.ReplayGainTrackPeak;
        track.ReplayGainAlbumGain = m.ReplayGainAlbumGain;
        track.ReplayGainAlbumPeak = m.ReplayGainAlbumPeak;
        track.UpdatedAt = now;

        // Only genres read from the file's tags are replaced; those from enrichment stay.
        foreach (var old in track.Genres.Where(g => g.Source == TagSource).ToList())
            track.Genres.Remove(old);
        // The first genre in tag order becomes primary, all at confidence 100: tags "Rock",
        // "Blues" give Rock as primary and Blues not.
        for (var i = 0; i < m.Genres.Count; i++)
            track.Genres.Add(new TrackGenre
            {
                Genre = m.Genres[i], IsPrimary = i == 0, Confidence = 100, Source = TagSource, CreatedAt = now,
            });
    }

    /// <summary>
    /// Sends each report to the caller's progress first, then to the bus; either may be null.
    /// </summary>
    private sealed class ScanProgressTee(IProgress<ScanProgress>? inner, IDomainEventBus? bus) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value)
        {
            inner?.Report(value);
            // The bus gets the same processed, total and current-file values as the caller.
            bus?.Publish(new LibraryScanProgressEvent(value.Processed, value.Total, value.CurrentFile));
        }
    }
}
