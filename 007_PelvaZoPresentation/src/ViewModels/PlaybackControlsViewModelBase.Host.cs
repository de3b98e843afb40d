using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Presentation.Services;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Presentation.ViewModels;

public abstract partial class PlaybackControlsViewModelBase<TTrack, TNowPlaying> : ObservableObject, IDisposable
    where TTrack : class, IPlaybackTrackRow
    where TNowPlaying : NowPlayingViewModelBase
{
    protected SettleOnExit SettleWhenDone() => new(this);

    public event Action? HostQueueChanged;

    /// <summary>Raises <see cref="HostQueueChanged"/> for the front ends' host code.</summary>
    protected void OnHostQueueChanged() => HostQueueChanged?.Invoke();

    public int? CurrentPlayingQueueItemId => IsHostSelected
        ? _hostSnapshot is { State: "stopped" } ? null : _hostSnapshot?.QueueItemId
        : _currentQueueItemId;

    public bool HasHostPlayback => _hasHostPlayback;
    public bool IsHostSelected => _selectedPlaybackDestination == 1;
    public bool PlaybackControlsEnabled => !IsHostSelected || _hostAvailable;
    public TNowPlaying NowPlaying => IsHostSelected && _hostNowPlaying is not null ? _hostNowPlaying : _nowPlaying;

    public int SelectedPlaybackDestination
    {
        get => _selectedPlaybackDestination;
        set
        {
            // Only 0 and 1 are accepted. 1 requires host playback, and setting the current value
            // again changes nothing.
            if (value is < 0 or > 1
                || value == 1 && !HasHostPlayback
                || value == _selectedPlaybackDestination) return;
            // Gapless lookahead is dropped before the switch so a preloaded local track does not
            // carry over.
            InvalidateGaplessLookahead();
            _selectedPlaybackDestination = value;
            NotifyPlaybackPresentation();
            HostQueueChanged?.Invoke();
            if (IsHostSelected) _ = RefreshHostAsync();
        }
    }

    // Each front end's queue moves and host playback.
    protected abstract PlaybackTrackSnapshot Snapshot(TTrack track);
    protected abstract Task SwitchToQueueItemAsync(int queueItemId, TTrack track, Func<Task> save);
    protected abstract Task StartQueueItemAsync(TTrack track);
    protected abstract Task SettlePlaybackAsync();
    protected abstract Task AdvanceQueueAsync(bool wasSkipped, Func<bool> superseded);
    protected abstract Task PreviousQueueItemAsync(long request);
    protected abstract void ConfigureHostPlayback(IServiceProvider services);
    protected abstract Task OnUiAsync(Func<Task> action);
    protected abstract void NotifyPlaybackPresentation();
    protected abstract Task<bool> SendHostAsync(HostPlaybackCommandDto command);
    protected abstract Task<bool> PauseHostBeforeLocalStartAsync();
    protected abstract Task RefreshHostAsync();
    protected abstract void DisposeHostPlayback();
}
