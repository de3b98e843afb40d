/*
 * Records device sync runs in the database through short-lived EF Core contexts, one per call,
 * except for CompleteEntryAsync, which works inside the caller's context. A run starts with
 * BeginRunAsync, which stores a JSON snapshot of the plan. Each file then gets an entry through
 * BeginEntryAsync, can be marked staged or publishing, and is completed through
 * CheckpointEntryAsync or CompleteEntryAsync. Completion upserts an ownership row keyed by target
 * and path key, bumps the run's completed count and refreshes sync logs. FinishRunAsync stores the
 * outcome and problems, and Result turns a run row into the returned summary.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
namespace PelvaZo.Services.DapSync;
internal sealed class DapSyncJournal
{
 private IDbContextFactory<PelvaZoDbContext> _contexts;
  private readonly TimeProvider _clock;
  public DapSyncJournal(IDbContextFactory<PelvaZoDbContext> contexts,TimeProvider? clock=null)
  { _contexts=contexts; _clock=clock??TimeProvider.System; }
 /// <summary>
 /// When runId is null a new Guid is generated; otherwise the caller's id is stored as given.
 /// </summary>
 public async Task<Guid> BeginRunAsync(DapSyncPlan plan,CancellationToken ct,Guid? runId=null)
 { var run=new DapSyncRun{Id=runId??Guid.NewGuid(),TargetId=plan.Preview.TargetId,DeviceId=plan.Preview.DeviceId,RootPath=plan.RootPath,SnapshotJson=JsonSerializer.Serialize(plan),TotalFiles=plan.TotalFiles,StartedAt=_clock.GetUtcNow().UtcDateTime};
   await using var db=await _contexts.CreateDbContextAsync(ct); db.DapSyncRuns.Add(run);await db.SaveChangesAsync(ct);return run.Id; }
 public async Task<Guid> BeginEntryAsync(Guid runId,DapPlannedFile file,string? stagingRelativePath,CancellationToken ct)
 { await using var db=await _contexts.CreateDbContextAsync(ct);
 var run=await db.DapSyncRuns.SingleAsync(x=>x.Id==runId,ct);
  // Rejects the entry before any row is written unless the destination resolves inside the run
  // root and its root-relative path equals the reviewed RelativePath under PathComparer; for
  // example, root /media/dap needs destination /media/dap/Music/a.flac to pair with Music/a.flac.
  if(!DapTargetAccess.ContainsPath(run.RootPath,Path.GetFullPath(file.DestinationPath))
  || !DapTargetAccess.PathComparer.Equals(Path.GetRelativePath(run.RootPath,file.DestinationPath),file.RelativePath))throw new InvalidOperationException("Journal destination differs from the reviewed mapping.");
  var entry=
   new DapSyncEntry{Id=Guid.NewGuid(),RunId=runId,Kind=file.Kind,RelativePath=file.RelativePath,PathKey=DapTargetAccess.Key(file.RelativePath),SourcePath=file.SourcePath,TrackId=file.TrackId,ProfileId=file.ProfileId,ExpectedSha256=file.ExpectedFingerprint.Sha256,ExpectedLength=file.ExpectedFingerprint.Length,PreviousSha256=file.PreviousOwnership?.Fingerprint.Sha256,PreviousLength=file.PreviousOwnership?.Fingerprint.Length,ObservedExists=file.ObservedDestination.Exists,StagingRelativePath=stagingRelativePath};
 db.DapSyncEntries.Add(entry);await db.SaveChangesAsync(ct);return entry.Id; }
 public async Task ConfirmStageCreationAsync(Guid entryId,CancellationToken ct)
 { await using var db=await _contexts.CreateDbContextAsync(ct);
  var entry=await db.DapSyncEntries.SingleAsync(x=>x.Id==entryId,ct);entry.StageCreationConfirmed=true;
  await db.SaveChangesAsync(ct); }
 public async Task MarkPublishingAsync(Guid entryId,CancellationToken ct)
 { await using var db=await _contexts.CreateDbContextAsync(ct);
  var entry=await db.DapSyncEntries.SingleAsync(x=>x.Id==entryId,ct);
  // A completed entry is left as is, so a late call cannot move it back to Publishing.
  if(entry.Phase!=DapSyncEntryPhase.Completed){entry.Phase=DapSyncEntryPhase.Publishing;await db.SaveChangesAsync(ct);}}
 public async Task CompleteEntryAsync(Guid entryId,PelvaZoDbContext db,CancellationToken ct,string? publicationRoot=null)
 { if(db.Database.IsRelational() && db.Database.CurrentTransaction==null)throw new InvalidOperationException("Publication checkpoint requires its caller's transaction.");
var entry=await db.DapSyncEntries.SingleAsync(x=>x.Id==entryId,ct);
  // Returning early keeps completion repeatable: CompletedFiles grows at most once per entry.
  if(entry.Phase==DapSyncEntryPhase.Completed)return;
  var run=await db.DapSyncRuns.SingleAsync(x=>x.Id==entry.RunId,ct);
  var owned=await db.DapSyncOwnedFiles.SingleOrDefaultAsync(x=>x.TargetId==run.TargetId&&x.PathKey==entry.PathKey,ct);
  // With no row for this target and path key a new one is added; an existing row is overwritten
  // with the latest published fingerprint.
  if(owned==null){owned=new DapSyncOwnedFile{Id=Guid.NewGuid(),TargetId=run.TargetId,PathKey=entry.PathKey};db.DapSyncOwnedFiles.Add(owned);}
 var now=_clock.GetUtcNow().UtcDateTime;
  owned.RelativePath=entry.RelativePath;owned.Kind=entry.Kind;owned.Sha256=entry.ExpectedSha256;owned.ByteLength=entry.ExpectedLength;owned.TrackId=entry.TrackId;owned.ProfileId=entry.ProfileId;owned.PublishedAt=now;
  entry.Phase=DapSyncEntryPhase.Completed;entry.CompletedAt=now;entry.Error=null;run.CompletedFiles++;
  // Logs are touched only when both the track and the run's device still exist.
  if(entry.TrackId is { } trackId && await db.Tracks.AnyAsync(x=>x.Id==trackId,ct)
  && await db.SyncDevices.AnyAsync(x=>x.Id==run.DeviceId,ct))
  {
   var logs=await db.SyncLogs.Where(x=>x.DeviceId==run.DeviceId&&x.TrackId==trackId).ToListAsync(ct);
   // With no log for this device and track one is created, and every matching log then gets the
   // same path and time.
   if(logs.Count==0){var added=new SyncLog{DeviceId=run.DeviceId,TrackId=trackId};db.SyncLogs.Add(added);logs.Add(added);}
   // publicationRoot, when given, replaces the run root in the stored device path.
   foreach(var log in logs){log.DevicePath=Path.Combine(publicationRoot??run.RootPath,entry.RelativePath);log.SyncedAt=now;}
  }
  await db.SaveChangesAsync(ct); }
 public async Task CheckpointEntryAsync(Guid entryId,CancellationToken ct,string? publicationRoot=null)
 {await using var db=await _contexts.CreateDbContextAsync(ct);
  // Opens the transaction that CompleteEntryAsync requires.
  await using var transaction=await db.Database.BeginTransactionAsync(ct);
  await CompleteEntryAsync(entryId,db,ct,publicationRoot);
  await transaction.CommitAsync(ct);}

 public async Task CompleteProfileAsync(Guid runId,int profileId,CancellationToken ct=default)
 { await using var db=await _contexts.CreateDbContextAsync(ct);var run=await db.DapSyncRuns.SingleAsync(x=>x.Id==runId,ct);
  // The profile must belong to the run's device; if none matches, nothing is saved.
  var profile=await db.SyncProfiles.SingleOrDefaultAsync(x=>x.Id==profileId&&x.DeviceId==run.DeviceId,ct);
 if(profile!=null){profile.LastSyncAt=_clock.GetUtcNow().UtcDateTime;await db.SaveChangesAsync(ct);}}

 public async Task<DapSyncResult> FinishRunAsync(Guid runId,DapSyncOutcome outcome,IReadOnlyList<DapSyncPreviewItem> problems,CancellationToken ct=default)
 {await using var db=await _contexts.CreateDbContextAsync(ct);var run=await db.DapSyncRuns.SingleAsync(x=>x.Id==runId,ct);
  run.Outcome=outcome;run.ProblemsJson=JsonSerializer.Serialize(problems);run.FinishedAt=_clock.GetUtcNow().UtcDateTime;
  if(outcome==DapSyncOutcome.Completed)
  {
   var device=await db.SyncDevices.SingleOrDefaultAsync(x=>x.Id==run.DeviceId&&x.TargetId==run.TargetId,ct);
   // The device's root is made absolute and its trailing separator trimmed before comparing, so
   // "/media/dap/" matches a run root of "/media/dap".
   if(device!=null&&DapTargetAccess.PathComparer.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(device.RootPath)),run.RootPath))device.LastSyncAt=run.FinishedAt;
  }
  await db.SaveChangesAsync(ct);
  return Result(run);}
 /// <summary>
 /// A missing outcome is reported as Failed, null problems become an empty array, and the time
 /// falls back to StartedAt and is marked UTC.
 /// </summary>
 public static DapSyncResult Result(DapSyncRun run)=>new(run.Id,run.DeviceId,run.TargetId,run.Outcome??DapSyncOutcome.Failed,run.CompletedFiles,run.TotalFiles,JsonSerializer.Deserialize<DapSyncPreviewItem[]>(run.ProblemsJson)??
  [],new(DateTime.SpecifyKind(run.FinishedAt??run.StartedAt,DateTimeKind.Utc)));}
internal sealed record DapObservedFileState(bool Exists,bool IsDirectory,DapFileFingerprint Fingerprint);
internal sealed record DapOwnedFileSnapshot(Guid TargetId,string RelativePath,DapSyncFileKind Kind,DapFileFingerprint Fingerprint,DateTime PublishedAt);
