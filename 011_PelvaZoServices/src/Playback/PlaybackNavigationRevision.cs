/*
 * Keeps a shared navigation revision number and a count of open mutations, and issues transition
 * leases tied to the current revision. Opening a mutation raises the revision, revokes every lease
 * and raises Changed; closing it raises the revision again, so one full mutation advances it by
 * two. TryCommit runs a caller's commit action under the lock only while exactly one mutation is
 * open at the expected revision.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playback;

public sealed class PlaybackNavigationRevision : IPlaybackNavigationRevision
{
    private readonly object _sync=new();
    private readonly List<PlaybackTransitionLease> _leases=new();
    private long _revision; private int _mutations;
    public long Revision=>Volatile.Read(ref _revision);
    public bool IsMutating=>Volatile.Read(ref _mutations)!=0;
    public event Action? Changed;
    /// <summary>
    /// Leases are refused during a mutation or at another revision; leases no longer valid are
    /// pruned before the new one is added.
    /// </summary>
    public PlaybackTransitionLease? TryCreateLease(long expectedRevision)
    { lock(_sync){ if(_mutations!=0 || _revision!=expectedRevision) return null; _leases.RemoveAll(l=>!l.IsValid); var l=new PlaybackTransitionLease(_revision); _leases.Add(l); return l; } }
    /// <summary>
    /// Unlike TryBeginMutation, opens a mutation whatever the current revision is.
    /// </summary>
    public IDisposable BeginMutation() { lock(_sync){ _mutations++; _revision++; foreach(var l in _leases) l.Revoke(); _leases.Clear(); } NotifyChanged(); return new Mutation(this); }
    public IDisposable? TryBeginMutation(long expectedRevision)
    { lock(_sync){ if(_mutations!=0 || _revision!=expectedRevision) return null; _mutations++; _revision++; foreach(var l in _leases) l.Revoke(); _leases.Clear(); } NotifyChanged(); return new Mutation(this); }
    public bool TryCommit(long expectedRevision, Action commit)
    { lock(_sync){ if(_mutations!=1 || _revision!=expectedRevision) return false; commit(); return true; } }
    private void EndMutation() { lock(_sync){ _mutations--; _revision++; } NotifyChanged(); }
    /// <summary>
    /// Broadcasts outside the lock; per-subscriber exceptions are isolated so one failing handler
    /// does not block the remaining subscribers.
    /// </summary>
    private void NotifyChanged()
    {
        foreach(Action handler in Changed?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try
            { handler(); }
            catch(Exception) { /* isolated: one failing subscriber does not block others */ }
        }
    }
    /// <summary>
    /// Dispose ends the mutation only once; later calls find the owner already cleared.
    /// </summary>
    private sealed class Mutation : IDisposable { private PlaybackNavigationRevision? _owner; public Mutation(PlaybackNavigationRevision owner)=>_owner=owner; public void Dispose()=>Interlocked.Exchange(ref _owner,null)?.EndMutation(); }
}
