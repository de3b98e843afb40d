/*
 * Keeps one library browser scrolled to the playing track. Each call to RequestAsync cancels the
 * previous request and scrolls straight to the track if it is visible. With AlwaysReveal on, it
 * instead looks the track up and reveals the library, adding the track as a temporary row when it
 * is still hidden. After every await, IsCurrentRequest drops work that has been superseded,
 * disposed or retargeted. The shared _request and _revealing fields are reset only by the newest
 * request.
 */
namespace PelvaZo.Presentation.Services;

/// <summary>Coordinates same-song library follow for one visible browser.</summary>
public sealed class LibraryFollowController : IDisposable
{
    private ILibraryFollowSurface _surface;
    private CancellationTokenSource? _request;
    private bool _revealing;
    private bool _disposed;

    public LibraryFollowController(ILibraryFollowSurface surface)
    {
        _surface = surface;
    }

    public async Task RequestAsync(bool listReloaded = false)
    {
        // Reload notifications that arrive while a reveal is in flight are ignored, so they cannot
        // cancel that reveal.
        if (_disposed || listReloaded && _revealing)
            return;

        _request?.Cancel();
        var request = new CancellationTokenSource();
        _request = request;
        var trackId = _surface.CurrentTrackId;
        // A temporary row survives only for the current track, and only when follow and
        // AlwaysReveal are both on; passing null removes every temporary row.
        _surface.RemoveTemporaryTrackExcept(_surface.FollowEnabled && _surface.AlwaysReveal ? trackId : null);
        try
        {
            if (!IsCurrentRequest(request, trackId) || trackId is not { } id)
                return;
            if (_surface.IsTrackVisible(id))
            {
                _surface.ScrollToTrack(id);
                return;
            }
            if (!_surface.AlwaysReveal)
                return;

            _revealing = true;
            var track = await _surface.FindTrackAsync(id, request.Token);
            // AlwaysReveal is checked again because it may have been switched off during the
            // lookup.
            if (!IsCurrentRequest(request, trackId) || !_surface.AlwaysReveal)
                return;
            if (track is null)
            {
                _surface.ReportFollowFailure("Playing song is no longer available in the library.");
                return;
            }
            await _surface.RevealLibraryAsync(request.Token);
            if (!IsCurrentRequest(request, trackId) || !_surface.AlwaysReveal)
                return;
            if (!_surface.IsTrackVisible(id))
                _surface.AddTemporaryTrack(track);
            _surface.ScrollToTrack(id);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        catch (Exception) when (!IsCurrentRequest(request, trackId))
        {
        }
        catch (Exception)
        {
            _surface.ReportFollowFailure("Could not reveal the playing song. Try again when the library is available.");
        }
        finally
        {
            // A request superseded by a newer one must not clear the newer request's _revealing
            // flag or its source.
            if (ReferenceEquals(_request, request))
            {
                _revealing = false;
                _request = null;
            }
            request.Dispose();
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _request?.Cancel();
    }

    private bool IsCurrentRequest(CancellationTokenSource request, int? trackId)
    {
        // Both ids may be null: a request made with no track matches only while there is still no
        // current track.
        return !_disposed && !request.IsCancellationRequested && _surface.FollowEnabled && _surface.CurrentTrackId == trackId;
    }
}
