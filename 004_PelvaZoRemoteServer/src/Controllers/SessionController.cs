/*
 * Serves the remote playback session: reading its snapshot, and saving player state after
 * validating the body and checking its ids against the database. Each save publishes a
 * state-change event on the domain bus.
 */
using PelvaZo.Data;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Services.Events;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace PelvaZo.Remote.Server.Controllers;

[ApiController, Authorize]
public sealed class SessionController : RemoteApiControllerBase
{
    [HttpGet("/api/v1/session")]
    public async Task<ActionResult<SessionSnapshotDto>> Session([FromServices] IRemoteSessionService sessions, CancellationToken cancellationToken)
    {
        var snapshot = await sessions.GetSnapshotAsync(cancellationToken);
        return Ok(snapshot);
    }

    [HttpPut("/api/v1/session/state")]
    public async Task<IActionResult> SaveState([FromBody] SessionStateUpdateDto body, [FromServices] IRemoteSessionService sessions, [FromServices] IDbContextFactory<PelvaZoDbContext> factory, [FromServices] IDomainEventBus bus, CancellationToken cancellationToken)
    {
        if (body is null) return BadRequestProblem("Request body required.");
        // The patterns do not match null, so omitted ids pass here; only supplied values below 1
        // are rejected.
        if (body.CurrentTrackId is < 1 || body.CurrentQueueItemId is < 1) return BadRequestProblem("Track and queue item ids must be positive when supplied.");
        // The limit is seven days in milliseconds, 604,800,000.
        if (body.PositionMs is < 0 or > 7 * 24 * 3600 * 1000) return BadRequestProblem($"PositionMs must be between 0 and {7 * 24 * 3600 * 1000}.");
        if (body.RepeatMode is null || !new[] { "off", "one", "all" }.Contains(body.RepeatMode, StringComparer.OrdinalIgnoreCase)) return BadRequestProblem("RepeatMode must be off, one, or all.");
        // IsFinite is needed because NaN fails both range comparisons and would otherwise pass.
        if (!double.IsFinite(body.Volume) || body.Volume is < 0 or > 1) return BadRequestProblem("Volume must be a finite value between 0 and 1.");
        // The context is opened only after the cheap checks pass and is disposed when the method
        // returns.
        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        if (body.CurrentQueueItemId is { } queueItemId)
        {
            // Null when no item with this id belongs to an active queue session.
            var itemTrackId = await db.QueueItems.AsNoTracking().Where(item => item.Id == queueItemId && item.QueueSession.IsActive).Select(item => item.TrackId).SingleOrDefaultAsync(cancellationToken);
            if (itemTrackId is null) return BadRequestProblem("CurrentQueueItemId does not identify an item in the active queue.");
            // An omitted CurrentTrackId also fails here, since null never equals the item's track.
            if (body.CurrentTrackId != itemTrackId) return BadRequestProblem("CurrentTrackId must match the active queue item track.");
        }
        else if (body.CurrentTrackId is { } trackId && !await db.Tracks.AsNoTracking().AnyAsync(track => track.Id == trackId, cancellationToken)) return BadRequestProblem("CurrentTrackId does not identify a track.");
        var tokenId = User.FindFirstValue("pelvazo:token-id");
        var tokenName = User.FindFirstValue("pelvazo:token-name");
        // The returned flag tells whether the save counts as moving the session back; only then is
        // the move event published, after the general state-change event.
        var movedBack = await sessions.SaveStateAsync(body, tokenId, tokenName, cancellationToken);
        bus.Publish(new RemoteSessionChangedEvent("state"));
        if (movedBack) bus.Publish(new PlaybackSessionMovedEvent(tokenId, tokenName, DateTimeOffset.UtcNow));
        return NoContent();
    }
}
