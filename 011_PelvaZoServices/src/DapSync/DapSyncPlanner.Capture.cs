using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Domain.Models;
using PelvaZo.Services.Playlists;

namespace PelvaZo.Services.DapSync;

internal sealed partial class DapSyncPlanner
{
    /// <summary>The layout of a device that has no folder template.</summary>
    private const string DefaultFolderTemplate = "{AlbumArtist}/{Album}/{TrackNumber:00} - {Title}{Ext}";
    private static readonly TimeSpan PreviewLifetime = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Reads the device's playlists, their library files and the bound folder, and decides for
    /// every file what a sync does. Nothing on the device or in the journal changes; only the
    /// Favorites playlist is brought up to date first, as its export does.
    /// </summary>
    private async Task<DapSyncPlan> CaptureAsync(int deviceId, IProgress<DapSyncProgress>? progress, CancellationToken ct)
    {
        SyncDevice device;
        await using (var read = await contexts.CreateDbContextAsync(ct))
            device = await read.SyncDevices.AsNoTracking().Include(x => x.Profiles).ThenInclude(x => x.Playlist)
                .SingleAsync(x => x.Id == deviceId, ct);
        var targetId = device.TargetId ?? throw new InvalidOperationException("Bind the device folder before previewing.");
        var root = targets.NormalizeRoot(device.RootPath);
        await targets.ValidateAsync(targetId, root, ct);
        if (device.Profiles.Any(x => x.Playlist.PlaylistType == "favorites")) await favorites.ReconcileAsync(ct);
        await using var db = await contexts.CreateDbContextAsync(ct);
        var owned = await db.DapSyncOwnedFiles.AsNoTracking().Where(x => x.TargetId == targetId).ToDictionaryAsync(x => x.PathKey, ct);
        var template = string.IsNullOrWhiteSpace(device.FolderTemplate) ? DefaultFolderTemplate : device.FolderTemplate;
        var planned = new List<DapPlannedFile>(); var items = new List<DapSyncPreviewItem>(); var profiles = new List<DapPlannedProfile>();
        var audio = new Dictionary<string, (DapPlannedFile File, Track Track)>();
        var taken = new HashSet<string>();
        foreach (var profile in device.Profiles.OrderBy(x => x.Id))
        {
            var tracks = await db.PlaylistTracks.AsNoTracking().Where(x => x.PlaylistId == profile.PlaylistId)
                .OrderBy(x => x.Position).Select(x => x.Track).ToListAsync(ct);
            var references = new List<(DapPlannedFile File, Track Track)>();
            foreach (var track in tracks)
            {
                var relative = templates.RenderPath(track, template);
                // A track in several playlists is copied once; another track on its path is a conflict.
                if (audio.TryGetValue(DapTargetAccess.Key(relative), out var known))
                {
                    if (known.File.TrackId == track.Id) references.Add(known);
                    else items.Add(new(track.Id, track.FilePath, relative, DapSyncAction.Conflict, "Another track is laid out on the same device path."));
                    continue;
                }
                if (!taken.Add(DapTargetAccess.Key(relative)))
                {
                    items.Add(new(track.Id, track.FilePath, relative, DapSyncAction.Conflict, "Another file is laid out on the same device path."));
                    continue;
                }
                var file = await PlanAsync(DapSyncFileKind.Audio, root, relative, track.FilePath, track.Id, null, default, owned, items, progress, deviceId, ct);
                if (file is null) continue;
                planned.Add(file); audio[DapTargetAccess.Key(relative)] = (file, track); references.Add((file, track));
            }
            profiles.Add(new(profile.Id, profile.PlaylistId, profile.IncludePlaylistFile, references.Select(x => x.File.RelativePath).ToArray()));
            if (!profile.IncludePlaylistFile) continue;
            string name;
            try { name = PlaylistFileName(profile.Playlist.Name); }
            catch (InvalidOperationException ex) { items.Add(new(null, profile.Playlist.Name, null, DapSyncAction.Conflict, ex.Message)); continue; }
            if (!taken.Add(DapTargetAccess.Key(name)))
            {
                items.Add(new(null, profile.Playlist.Name, name, DapSyncAction.Conflict, "Another file is laid out on the same device path."));
                continue;
            }
            // The playlist names its audio relative to the device folder it sits in.
            var bytes = PlaylistExportRenderer.Render(references.Select(x => new PlaylistExportTrack(x.Track.Id, x.File.DestinationPath,
                x.Track.Artist, x.Track.Title, x.Track.DurationMs)).ToArray(), PlaylistExportFormat.M3u, files.Path.Combine(root, name), relativePaths: true);
            var playlistFile = await PlanAsync(DapSyncFileKind.Playlist, root, name, null, null, profile.Id, bytes, owned, items, progress, deviceId, ct);
            if (playlistFile is not null) planned.Add(playlistFile);
        }
        // Files an earlier sync wrote and no playlist selects any more stay on the device.
        foreach (var left in owned.Values.Where(x => !taken.Contains(x.PathKey)).OrderBy(x => x.RelativePath))
            items.Add(new(left.TrackId, left.RelativePath, left.RelativePath, DapSyncAction.Retained, "No longer selected; kept on the device."));
        var recovery = await new DapSyncRecovery(contexts, files, targets, hashes, new DapSyncJournal(contexts, _clock))
            .InspectAsync(targetId, root, ct, progress, deviceId);
        foreach (var action in recovery)
            items.Add(new(action.Intent?.TrackId, action.Intent?.SourcePath ?? action.Intent?.RelativePath ?? "", action.Intent?.RelativePath,
                action.Action == DapRecoveryKind.Conflict ? DapSyncAction.Conflict : DapSyncAction.Recover,
                action.Reason ?? (action.Action == DapRecoveryKind.FinishCheckpoint
                    ? "An interrupted copy reached the device; its record is completed."
                    : "An interrupted copy starts again.")));
        // A file the device does not already hold is first staged beside its destination.
        var required = planned.Where(x => x.ObservedDestination.Fingerprint != x.ExpectedFingerprint).Sum(x => x.ExpectedFingerprint.Length);
        var free = files.DriveInfo.New(files.Path.GetPathRoot(root)!).AvailableFreeSpace;
        // Everything the user reviews, without the token: a later capture must come out the same.
        var fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            new { device.Name, root, template, targetId, planned, profiles, recovery, items })));
        var preview = new DapSyncPreview(Guid.NewGuid(), deviceId, targetId, _clock.GetUtcNow() + PreviewLifetime, required, free, items);
        return new DapSyncPlan(preview, root, fingerprint, planned, profiles, recovery);
    }

    /// <summary>
    /// Fingerprints one source (an audio file, or a playlist's bytes) and what lies at its device
    /// path. An existing file is only replaced when an earlier sync wrote it and it still holds
    /// those bytes; anything else there is a conflict and stays untouched. Returns null when the
    /// file cannot be planned; its conflict item is added then.
    /// </summary>
    private async Task<DapPlannedFile?> PlanAsync(DapSyncFileKind kind, string root, string relative, string? source, int? trackId,
        int? profileId, ReadOnlyMemory<byte> bytes, IReadOnlyDictionary<string, DapSyncOwnedFile> owned, List<DapSyncPreviewItem> items,
        IProgress<DapSyncProgress>? progress, int deviceId, CancellationToken ct)
    {
        try
        {
            var destination = targets.ValidateDestination(root, files.Path.Combine(root, relative));
            relative = files.Path.GetRelativePath(root, destination);
            if (source is not null && !files.File.Exists(source)) throw new FileNotFoundException("The library file is missing: " + source);
            var expected = source is null ? await DapFileFingerprinting.ReadAsync(new MemoryStream(bytes.ToArray()), ct)
                : await hashes.ReadAsync(source, ct, DapProgressReporter.ForFile(progress, deviceId, source));
            var observed = await ObserveAsync(destination, ct, progress, deviceId);
            var owner = owned.GetValueOrDefault(DapTargetAccess.Key(relative));
            var ownership = owner is null ? null : new DapOwnedFileSnapshot(owner.TargetId, owner.RelativePath, owner.Kind,
                new DapFileFingerprint(owner.ByteLength, owner.Sha256), owner.PublishedAt);
            var (action, reason) = observed switch
            {
                { IsDirectory: true } => (DapSyncAction.Conflict, "A folder occupies the device path."),
                { Exists: false } => (DapSyncAction.Copy, "New on the device."),
                _ when observed.Fingerprint == expected => (DapSyncAction.ReuseVerified, "The device already holds these bytes."),
                _ when ownership?.Kind == kind && observed.Fingerprint == ownership.Fingerprint => (DapSyncAction.ReplaceOwned, "Replaces the copy an earlier sync wrote."),
                _ => (DapSyncAction.Conflict, "A file this library did not write, or one changed since, occupies the device path."),
            };
            items.Add(new(trackId, source ?? relative, relative, action, reason));
            return action == DapSyncAction.Conflict ? null
                : new DapPlannedFile(kind, relative, destination, source, trackId, profileId, expected, observed, ownership, bytes);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            items.Add(new(trackId, source ?? relative, relative, DapSyncAction.Conflict, ex.Message));
            return null;
        }
    }
}
