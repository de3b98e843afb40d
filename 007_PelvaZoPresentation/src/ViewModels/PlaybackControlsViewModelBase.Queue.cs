/*
 * Wraps the local engine calls so the playback observation source stays in step with them: it is
 * paused before the engine pauses, resumed after the engine resumes, and stopped before the engine
 * stops. Choosing a queue item invalidates any start in flight, resets the gapless sequence,
 * records the item and shows its track. The queue is then saved, and status events are raised and
 * the context label updated even when the save fails.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.Services;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.Presentation.ViewModels;

public abstract partial class PlaybackControlsViewModelBase<TTrack, TNowPlaying> : ObservableObject, IDisposable
    where TTrack : class, IPlaybackTrackRow
    where TNowPlaying : NowPlayingViewModelBase
{

    protected void PauseLocalAudio()
    {
        if (_playbackObservations?.CurrentHandle is { } handle) _playbackObservations.Pause(handle);
        _audioPlayer.Pause();
    }

    protected void ResumeLocalAudio()
    {
        _audioPlayer.Resume();
        if (_playbackObservations?.CurrentHandle is { } handle) _playbackObservations.Resume(handle);
    }

    protected void StopLocalAudio()
    {
        _playbackObservations?.Stop();
        _audioPlayer.Stop();
    }

    protected async Task ChooseQueueItemAsync(int queueItemId, TTrack track, Func<Task> save, IReadOnlyList<(int Id, QueueItemStatus Status)> changed)
    {
        // Bumping the start version makes any StartTrackAudioAsync still running fail its version
        // checks and return false.
        Interlocked.Increment(ref _audioStartVersion);
        ResetGaplessSequence();
        _currentQueueItemId = queueItemId;
        PresentQueueTrack(track);
        await SaveQueueAsync(save, changed);
    }

    protected async Task SaveQueueAsync(Func<Task> save, IReadOnlyList<(int Id, QueueItemStatus Status)> changed)
    {
        // A save failure only shows a five-second warning; the status notifications and label
        // update below still run.
        try { await save(); }
        catch (Exception ex) { _notifications.Show("The play queue could not be saved: " + ex.Message, NotificationType.Warning, 5000); }
        foreach (var (id, status) in changed) QueueItemStatusChanged?.Invoke(id, status);
        UpdatePlaybackContextLabel();
    }
}
