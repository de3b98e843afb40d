/*
 * Runs one playlist generation at a time in the background and reports start, progress and
 * completion through events. StartGenerationAsync holds a one-slot semaphore while it checks the
 * running flag, looks up the playlist name, sets the shared state, raises Started and launches
 * RunAsync without awaiting it. RunAsync copies each progress report into CurrentProgress and
 * ProgressChanged. It then raises Completed with either the track count or the exception message,
 * and its finally block clears the state so a later start can succeed.
 */
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Remote.Client;

public sealed class RemotePlaylistGenerationBackgroundService : IPlaylistGenerationBackgroundService
{
    private readonly IPlaylistGeneratorService _generator;
    private readonly IPlaylistService _playlists;
    /// <summary>
    /// Serializes starts so the check and set of _isRunning cannot interleave, which stops two
    /// concurrent callers from both seeing false and launching two runs.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(1, 1);
    /// <summary>
    /// Volatile because RunAsync clears it on another thread after its awaits, while IsRunning
    /// reads it without taking the lock.
    /// </summary>
    private volatile bool _isRunning;

    public RemotePlaylistGenerationBackgroundService(IPlaylistGeneratorService generator, IPlaylistService playlists)
    {
        _generator = generator;
        _playlists = playlists;
    }

    public bool IsRunning => _isRunning;

    public int? ActivePlaylistId { get; private set; }
    public PlaylistGenerationProgress? CurrentProgress { get; private set; }
    public string? CurrentProgressMessage => CurrentProgress?.Message;

    public event Action<int, string>? Started;
    public event Action<int, PlaylistGenerationProgress>? ProgressChanged;
    public event Action<PlaylistGenerationCompleted>? Completed;

    public async Task<PlaylistGenerationStartResult> StartGenerationAsync(
        int playlistId,
        CancellationToken cancellationToken = default,
        bool topUp = false)
    {
        await _startLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Returns the id of the playlist already being generated, which may differ from the
            // requested one.
            if (_isRunning)
                return new PlaylistGenerationStartResult(PlaylistGenerationStartStatus.AlreadyRunning, ActivePlaylistId);

            var playlist = await _playlists.GetPlaylistByIdAsync(playlistId, cancellationToken).ConfigureAwait(false);
            // A missing playlist does not block the start: id 7 with no match is named "Playlist
            // #7".
            var name = playlist?.Name ?? $"Playlist #{playlistId}";
            _isRunning = true;
            ActivePlaylistId = playlistId;
            CurrentProgress = new PlaylistGenerationProgress("Starting server generation...");
            Started?.Invoke(playlistId, name);
            // The lock is released as soon as this returns, so the flag, not the semaphore, is
            // what rejects a second start. RunAsync catches its own exceptions, so the discarded
            // task does not surface failures.
            _ = RunAsync(playlistId, name, topUp);
            return new PlaylistGenerationStartResult(PlaylistGenerationStartStatus.Started, playlistId);
        }
        finally
        {
            _startLock.Release();
        }
    }

    private async Task RunAsync(int playlistId, string name, bool topUp)
    {
        try
        {
            var progress = new Progress<PlaylistGenerationProgress>(value =>
            {
                CurrentProgress = value;
                ProgressChanged?.Invoke(playlistId, value);
            });

            // Uses CancellationToken.None, so the caller's token only covers the start phase and
            // cannot stop a run in progress.
            await _generator.GenerateAsync(playlistId, progress, CancellationToken.None, topUp).ConfigureAwait(false);
            // The reported count comes from re-reading the playlist's tracks, not from
            // GenerateAsync's return value.
            var tracks = await _playlists.GetPlaylistTracksAsync(playlistId).ConfigureAwait(false);
            Completed?.Invoke(new PlaylistGenerationCompleted(playlistId, name, tracks.Count, true));
        }
        catch (Exception ex)
        {
            // A failure is reported as zero tracks, success false and the exception message.
            Completed?.Invoke(new PlaylistGenerationCompleted(playlistId, name, 0, false, ex.Message));
        }
        finally
        {
            CurrentProgress = null;
            ActivePlaylistId = null;
            _isRunning = false;
        }
    }
}
