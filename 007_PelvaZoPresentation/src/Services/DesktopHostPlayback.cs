/*
 * Snapshot reads and playback commands run one at a time under a single semaphore, and the
 * snapshot and execute delegates are both invoked on the UI dispatcher. Each capture zeroes the
 * snapshot's Revision and compares it by value with the last one; a difference increments a local
 * counter that is stamped onto the returned copy. Commands are validated before waiting, and
 * Changed fires after any command that got the semaphore, whether it succeeded or threw.
 */
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Presentation.Services;

public sealed class DesktopHostPlayback : IHostPlayback, IDisposable
{
    private readonly IUiDispatcher dispatcher;
    private readonly Func<HostPlaybackSnapshotDto> snapshot;
    private readonly Func<HostPlaybackCommandDto, Task> execute;
    /// <summary>
    /// One slot, so captures and commands never interleave; _previous and _revision are only
    /// touched while it is held.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);
    private HostPlaybackSnapshotDto? _previous;
    private long _revision;

    public DesktopHostPlayback(IUiDispatcher dispatcher, Func<HostPlaybackSnapshotDto> snapshot, Func<HostPlaybackCommandDto, Task> execute)
    {
        this.dispatcher = dispatcher;
        this.snapshot = snapshot;
        this.execute = execute;
    }

    public event Action? Changed;
    public void NotifyChanged() => Changed?.Invoke();

    public async Task<HostPlaybackSnapshotDto> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        await _commands.WaitAsync(cancellationToken);
        try { return await CaptureAsync(); }
        finally { _commands.Release(); }
    }

    public async Task<HostPlaybackSnapshotDto> ExecuteAsync(HostPlaybackCommandDto command, CancellationToken cancellationToken = default)
    {
        var validation = HostPlaybackCommandValidator.Validate(command);
        if (validation is not null) throw new ArgumentException(validation);
        await _commands.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            Task? pending = null;
            // The command's task is started on the dispatcher but awaited after InvokeAsync
            // returns.
            await dispatcher.InvokeAsync(() => pending = execute(command));
            await pending!;
            return await CaptureAsync();
        }
        finally
        {
            // Releasing before raising Changed lets a handler that calls GetSnapshotAsync acquire
            // the semaphore.
            _commands.Release();
            NotifyChanged();
        }
    }

    private async Task<HostPlaybackSnapshotDto> CaptureAsync()
    {
        HostPlaybackSnapshotDto? current = null;
        // Zeroing Revision keeps record equality from treating an unchanged state as new:
        // identical states keep the counter at, say, 3, while any change makes it 4; the first
        // capture yields 1.
        await dispatcher.InvokeAsync(() => current = snapshot() with { Revision = 0 });
        if (current != _previous) { _revision++; _previous = current; }
        return current! with { Revision = _revision };
    }

    public void Dispose() { }
}
