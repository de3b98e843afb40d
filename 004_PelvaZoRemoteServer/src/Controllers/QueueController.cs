/*
 * Serves the remote HTTP API for reading and changing the active playback queue. Reads go straight
 * to the query service. Mutating actions check their input first, often against the database
 * through a short-lived context from the factory. They then hand the change to the queue service,
 * publish a RemoteSessionChangedEvent tagged "queue" and return 204 No Content. Checks that fail
 * return problem responses from the base class helpers before any change is made.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Services.Events;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Remote.Server.Controllers;

/// <summary>
/// The class-level Authorize attribute applies to every action, and each route is absolute, so the
/// routes do not depend on the controller name.
/// </summary>
[ApiController]
[Authorize]
public sealed class QueueController : RemoteApiControllerBase
{
    [HttpGet("/api/v1/queue")]
    public async Task<ActionResult<QueueDto>> Queue(
        [FromServices] IRemoteQueueQueryService query,
        CancellationToken cancellationToken)
    {
        // The query service builds the DTO; the action adds nothing beyond wrapping it in 200 OK.
        var value = await query.GetActiveQueueAsync(cancellationToken);
        return Ok(value);
    }

    [HttpPost("/api/v1/queue/tracks")]
    public async Task<IActionResult> AddTracks(
        [FromBody] AddQueueTracksDto body,
        [FromServices] IQueueService queue,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        // A null body or a null list reaches ValidTrackIds as null, whose property pattern fails
        // on null, so the caller gets 400 rather than an exception; the null-forgiving operators
        // only silence warnings.
        var trackIds = body?.TrackIds;
        if (!ValidTrackIds(trackIds!))
            return BadRequestProblem("TrackIds must contain 1-500 positive ids.");
        // This database check runs only after the cheap shape check passes. Both checks run before
        // the service call, so an invalid list never partly changes the queue.
        if (!await AllTracksExistAsync(trackIds!, factory, cancellationToken))
            return BadRequestProblem("One or more TrackIds do not identify a track.");

        await queue.AddTracksAsync(trackIds!, cancellationToken);
        bus.Publish(new RemoteSessionChangedEvent("queue"));
        return NoContent();
    }

    [HttpPost("/api/v1/queue/tracks/next")]
    public async Task<IActionResult> AddTracksNext(
        [FromBody] AddQueueTracksDto body,
        [FromServices] IQueueService queue,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        var trackIds = body?.TrackIds;
        if (!ValidTrackIds(trackIds!))
            return BadRequestProblem("TrackIds must contain 1-500 positive ids.");
        if (!await AllTracksExistAsync(trackIds!, factory, cancellationToken))
            return BadRequestProblem("One or more TrackIds do not identify a track.");

        // Same checks as AddTracks; the only difference is the service method called.
        await queue.InsertNextBatchAsync(trackIds!, cancellationToken);
        bus.Publish(new RemoteSessionChangedEvent("queue"));
        return NoContent();
    }

    [HttpPost("/api/v1/queue/playlist")]
    public async Task<IActionResult> AddPlaylist(
        [FromBody] AddQueuePlaylistDto body,
        [FromServices] IQueueService queue,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        // The playlist must exist before its tracks are read, so an unknown id gives 404 rather
        // than an empty add.
        if (body is null || body.PlaylistId < 1)
            return BadRequestProblem("A positive playlist id is required.");

        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        var playlist = await db.Playlists
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == body.PlaylistId, cancellationToken);
        if (playlist is null)
            return NotFoundProblem("Playlist not found.");

        // The query takes limit + 1 rows so one extra row shows whether the playlist is too long,
        // without counting all of it. For example, 501 rows gives a count of 501, which is over
        // 500, so 400; exactly 500 passes. An empty playlist yields an empty list and still
        // reaches the service.
        var limit = 500;
        var trackIds = await db.PlaylistTracks
            .AsNoTracking()
            .Where(item => item.PlaylistId == body.PlaylistId)
            .OrderBy(item => item.Position)
            .Select(item => item.TrackId)
            .Take(limit + 1)
            .ToListAsync(cancellationToken);

        if (trackIds.Count > limit)
            return BadRequestProblem($"A playlist queue mutation may contain at most {limit} tracks.");

        // Track ids are passed in playlist Position order; the playlist name comes from the row
        // loaded above.
        await queue.AddPlaylistTracksAsync(body.PlaylistId, playlist.Name, trackIds, cancellationToken);
        bus.Publish(new RemoteSessionChangedEvent("queue"));
        return NoContent();
    }

    [HttpPatch("/api/v1/queue/items/{itemId}")]
    public async Task<IActionResult> PatchItem(
        int itemId,
        [FromBody] PatchQueueItemDto body,
        [FromServices] IQueueService queue,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        if (itemId < 1 || body is null)
            return BadRequestProblem("A positive item id and request body are required.");

        // Status is parsed without regard to case before any database work, so an unknown name
        // fails without touching the queue.
        QueueItemStatus? parsedStatus = null;
        if (body.Status is not null)
        {
            if (!Enum.TryParse<QueueItemStatus>(body.Status, true, out var value))
                return BadRequestProblem($"Unknown queue item status '{body.Status}'.");
            parsedStatus = value;
        }

        var active = await GetActiveQueueItemAsync(itemId, factory, cancellationToken);
        if (active is null)
            return NotFoundProblem("Queue item not found in the active queue.");
        // Both comparisons are false for a null NewPosition, so omitting it passes. With 4 items,
        // valid positions are 0 to 3.
        if (body.NewPosition is < 0 || body.NewPosition >= active.ItemCount)
            return BadRequestProblem($"NewPosition must be between 0 and {active.ItemCount - 1} for the active queue.");
        // All checks are done before the first change. The move, the status change and setting the
        // current item then run in that order, as separate awaited calls. A body with none of the
        // three still publishes the event.
        if (body.NewPosition.HasValue)
            await queue.MoveItemAsync(itemId, body.NewPosition.Value, cancellationToken);
        if (parsedStatus.HasValue)
            await queue.SetItemStatusAsync(itemId, parsedStatus.Value, cancellationToken);
        // SetCurrent is nullable, so both null and false leave the current item alone.
        if (body.SetCurrent == true)
            await queue.SetCurrentItemAsync(itemId, cancellationToken);

        bus.Publish(new RemoteSessionChangedEvent("queue"));
        return NoContent();
    }

    [HttpDelete("/api/v1/queue/items/{itemId}")]
    public async Task<IActionResult> RemoveItem(
        int itemId,
        [FromServices] IQueueService queue,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        if (itemId < 1)
            return BadRequestProblem("Item id must be positive.");

        // An item that exists only in an inactive session counts as not found.
        var active = await GetActiveQueueItemAsync(itemId, factory, cancellationToken);
        if (active is null)
            return NotFoundProblem("Queue item not found in the active queue.");

        await queue.RemoveItemAsync(itemId, cancellationToken);
        bus.Publish(new RemoteSessionChangedEvent("queue"));
        return NoContent();
    }

    [HttpDelete("/api/v1/queue")]
    public async Task<IActionResult> Clear(
        [FromServices] IQueueService queue,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        await queue.ClearAsync(cancellationToken);
        bus.Publish(new RemoteSessionChangedEvent("queue"));
        return NoContent();
    }

    [HttpDelete("/api/v1/queue/played")]
    public async Task<IActionResult> ClearPlayed(
        [FromServices] IQueueService queue,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        // No input; the choice of which items count as played is left to the service.
        await queue.ClearPlayedAsync(cancellationToken);
        bus.Publish(new RemoteSessionChangedEvent("queue"));
        return NoContent();
    }

    [HttpPost("/api/v1/queue/shuffle")]
    public async Task<IActionResult> ShuffleRemaining(
        [FromServices] IQueueService queue,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        await queue.ShuffleRemainingAsync(cancellationToken);
        bus.Publish(new RemoteSessionChangedEvent("queue"));
        return NoContent();
    }

    [HttpPut("/api/v1/queue/repeat")]
    public async Task<IActionResult> SetRepeat(
        [FromBody] RepeatQueueDto body,
        [FromServices] IQueueService queue,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        if (body is null)
            return BadRequestProblem("Request body required.");

        // Repeat is passed through as sent; the only check is that a body exists.
        await queue.SetRepeatSessionAsync(body.Repeat, cancellationToken);
        bus.Publish(new RemoteSessionChangedEvent("queue"));
        return NoContent();
    }

    [HttpPut("/api/v1/queue/position")]
    public async Task<IActionResult> SetPosition(
        [FromBody] QueuePositionDto body,
        [FromServices] IQueueService queue,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        if (body is null || body.Position < 0)
            return BadRequestProblem("Position must be zero or greater.");

        // The scoped using disposes this context before the service call, so it is not held open
        // while the queue changes.
        await using (var db = await factory.CreateDbContextAsync(cancellationToken))
        {
            // Counts items whose session is active. With 3 items, positions 0 to 2 are valid; with
            // 0 items, every position is rejected with the empty-queue message.
            var itemCount = await db.QueueItems
                .AsNoTracking()
                .CountAsync(item => item.QueueSession.IsActive, cancellationToken);
            if (body.Position >= itemCount)
                return BadRequestProblem(itemCount == 0
                    ? "Position cannot be set because the active queue is empty."
                    : $"Position must be between 0 and {itemCount - 1} for the active queue.");
        }

        await queue.SetCurrentPositionAsync(body.Position, cancellationToken);
        bus.Publish(new RemoteSessionChangedEvent("queue"));
        return NoContent();
    }

    private static bool ValidTrackIds(IReadOnlyList<int> trackIds)
    {
        // The property pattern fails for null. The count must be between 1 and the limit, and
        // every id must be above zero.
        return trackIds is { Count: > 0 and <= RemoteRequestLimits.MaxTrackIdsPerMutation }
            && trackIds.All(id => id > 0);
    }

    private static async Task<bool> AllTracksExistAsync(
        IReadOnlyList<int> trackIds,
        IDbContextFactory<PelvaZoDbContext> factory,
        CancellationToken cancellationToken)
    {
        // Ids are made distinct so that repeats still match the count of matched rows. For
        // example, [5, 5, 7] gives {5, 7} and needs 2 tracks found.
        var distinctIds = trackIds.Distinct().ToArray();
        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        var found = await db.Tracks
            .AsNoTracking()
            .Where(item => distinctIds.Contains(item.Id))
            .Select(item => item.Id)
            .CountAsync(cancellationToken);
        return found == distinctIds.Length;
    }

    /// <summary>
    /// A non-null instance means the item lies in an active session; ItemCount is the size of that
    /// session.
    /// </summary>
    private sealed record ActiveQueueItem(int ItemCount);

    private static async Task<ActiveQueueItem?> GetActiveQueueItemAsync(
        int itemId,
        IDbContextFactory<PelvaZoDbContext> factory,
        CancellationToken cancellationToken)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        // The item filter and the count of its session's items are done as one query.
        // SingleOrDefaultAsync returns null when the id is not in an active session.
        return await db.QueueItems
            .AsNoTracking()
            .Where(item => item.Id == itemId && item.QueueSession.IsActive)
            .Select(item => new ActiveQueueItem(db.QueueItems
                .Count(candidate => candidate.QueueSessionId == item.QueueSessionId)))
            .SingleOrDefaultAsync(cancellationToken);
    }
}
