/*
 * Builds sync previews per device by calling CaptureAsync, and keeps at most one plan per device
 * id in memory. CreateAsync stores a new plan and replaces any earlier one for that device.
 * TakeValidatedAsync finds a plan by its token, captures the device again, checks that the new
 * capture is still executable and has the same settings fingerprint, and then removes the plan so
 * each token can be taken only once. All cache access runs under one lock, and expired entries are
 * pruned whenever a plan is created, peeked or taken.
 */
using System.IO.Abstractions;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.Playlists;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.DapSync;

internal sealed partial class DapSyncPlanner(IDbContextFactory<PelvaZoDbContext> contexts, IFileSystem files, IFileOrganizationTemplateEngine templates, DapTargetAccess targets, DapFileFingerprinting hashes, FavoritesPlaylistReconciler favorites, TimeProvider? clock = null, IRemoteModeGate? mode = null)
{
    private IDbContextFactory<PelvaZoDbContext> contexts = contexts;
    private IFileSystem files = files;
    private IFileOrganizationTemplateEngine templates = templates;
    private DapTargetAccess targets = targets;
    private DapFileFingerprinting hashes = hashes;
    private FavoritesPlaylistReconciler favorites = favorites;
    private IRemoteModeGate? mode = mode;
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by device id, so a new preview for a device makes the previous token stop resolving.
    /// </summary>
    private readonly Dictionary<int,DapSyncPlan> _plans=[];

    private void EnsureLocal(){if(mode?.IsRemote==true)throw new InvalidOperationException("DAP sync requires the local library.");}

    public static string PlaylistFileName(string name)
    {
        const string invalid="<>:\"/\\|?*\r\n";
        // Example: "Mix: A/B." maps ':' and '/' to '_', giving "Mix_ A_B.", and TrimEnd then drops
        // the trailing dot.
        var safe=new string((from c in name select char.IsControl(c)||invalid.Contains(c)?'_':c).ToArray()).Trim().TrimEnd('.',' ');
        // A name made only of dots and spaces, such as "...", trims to nothing and is rejected.
        if(string.IsNullOrWhiteSpace(safe))throw new InvalidOperationException("Playlist name has no usable filename.");
        return safe+".m3u";
    }
    public async Task<DapSyncPreview> CreateAsync(int deviceId, IProgress<DapSyncProgress>? progress, CancellationToken ct)
    {
        EnsureLocal();
        var reporter=progress is null?null:new DapProgressReporter(progress,_clock);
        var plan=await CaptureAsync(deviceId,reporter,ct);
        lock(_sync){Prune();_plans[deviceId]=plan;}
        return plan.Preview;
    }
    private void Prune(){foreach(var id in _plans.Where(x=>x.Value.Preview.ExpiresAt<=_clock.GetUtcNow()).Select(x=>x.Key).ToArray())_plans.Remove(id);}
    public Task<DapSyncPlan> PeekAsync(Guid token, CancellationToken ct)
    {
        EnsureLocal();ct.ThrowIfCancellationRequested();
        // Plans live only in this instance's dictionary, so a token created by another instance
        // never resolves here.
        lock(_sync){Prune();return Task.FromResult(_plans.Values.SingleOrDefault(x=>x.Preview.Token==token)??throw new InvalidOperationException("Preview expired, was replaced, or belongs to another window/host; create a fresh preview."));}
    }
    public async Task<DapSyncPlan> TakeValidatedAsync(Guid token, CancellationToken ct, IProgress<DapSyncProgress>? progress = null)
    {
        var plan=await PeekAsync(token,ct);
        if(!plan.Preview.CanExecute)throw new InvalidOperationException("Resolve preview conflicts before syncing.");
        var current=await CaptureAsync(plan.Preview.DeviceId,progress is null?null:new DapProgressReporter(progress,_clock),ct);
        if(!current.Preview.CanExecute||current.SettingsFingerprint!=plan.SettingsFingerprint)
            throw new InvalidOperationException("Sync inputs or device files changed; create a fresh preview.");
        // Checks again under the lock because a concurrent CreateAsync may have replaced the plan
        // while it was being recaptured. The stored plan is returned, not the recaptured one.
        lock(_sync){Prune();if(!_plans.TryGetValue(plan.Preview.DeviceId,out var cached)||cached.Preview.Token!=token)throw new InvalidOperationException("Preview was replaced or expired.");_plans.Remove(plan.Preview.DeviceId);}
        return plan;
    }
    public void Invalidate(int deviceId){lock(_sync)_plans.Remove(deviceId);}

    internal async Task<DapObservedFileState> ObserveAsync(string path, CancellationToken ct, IProgress<DapSyncProgress>? progress=null, int deviceId=0)
    {
        // A directory reports exists and is-directory with no fingerprint. A missing path reports
        // both as false. Only regular files are hashed.
        if(files.Directory.Exists(path))return new(true,true,null);
        if(!files.File.Exists(path))return new(false,false,null);
        var fp=await hashes.ReadAsync(path,ct,DapProgressReporter.ForFile(progress,deviceId,path,default,default,0,0));
        return new(true,false,fp);
    }
}
