using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Remote.Server.Endpoints;
using PelvaZo.Services.Events;
using PelvaZo.Services.Playlists;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Remote.Server.Controllers;

/// <summary>Playlist browsing, mutation, and stored dynamic settings.</summary>
[ApiController]
[Microsoft.AspNetCore.Authorization.Authorize]
public sealed class PlaylistsController : RemoteApiControllerBase
{
    private const int MaxDynamicSeeds = 100;

    /// <summary>Returns one page of playlists.</summary>
    [HttpGet("/api/v1/playlists")]
    public async Task<ActionResult<PagedResult<PlaylistDto>>> Playlists(
        [FromServices] IRemotePlaylistQueryService query,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromQuery] int? page,
        [FromQuery] int? pageSize,
        CancellationToken cancellationToken)
    {
        // The normalized page and size are used both for the query and in the returned
        // PagedResult, so the client sees the values that were actually applied.
        var (normalizedPage, normalizedSize) = NormalizePaging(page, pageSize);
        // The probe's count does two jobs: it feeds the weak list tag and it becomes the total in
        // the paged result, so no separate count query runs.
        var (version, count) = await PlaylistVersionProbe.ProbeListAsync(factory, cancellationToken);
        // Only a non-null result matters here; it is taken as the signal to answer 304, and the
        // returned IResult itself is discarded in favour of an MVC status result.
        Microsoft.AspNetCore.Http.IResult? cached = HttpCache.TryNotModified(
            HttpContext,
            HttpCache.WeakListTag(version, count),
            version);
        if (cached is not null)
            return StatusCode(StatusCodes.Status304NotModified);
        // This page query runs only on a cache miss.
        IReadOnlyList<PlaylistDto> rows = await query.GetPlaylistsPageAsync(
            normalizedPage,
            normalizedSize,
            cancellationToken);
        return Ok(new PagedResult<PlaylistDto>(rows, normalizedPage, normalizedSize, count));
    }

    /// <summary>Returns one playlist.</summary>
    [HttpGet("/api/v1/playlists/{id}")]
    public async Task<ActionResult<PlaylistDetailDto>> Playlist(
        int id,
        [FromServices] IRemotePlaylistQueryService query,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        CancellationToken cancellationToken)
    {
        (DateTime ModifiedUtc, int Count, long Blend)? key = await PlaylistVersionProbe.ProbeDetailAsync(
            factory,
            id,
            cancellationToken);
        // A null probe means no playlist row, so the answer is 404 before any cache check.
        if (key is null)
            return NotFoundProblem("Playlist not found.");
        (DateTime modifiedUtc, int count, long blend) = key.Value;
        // Strong ETag of three hex parts joined by hyphens; for example ticks 0x1A, count 3 and
        // blend 255 give "1a-3-ff" in quotes, so a change to any one of the three produces a new
        // tag.
        string etag = $"\"{modifiedUtc.Ticks:x}-{count:x}-{blend:x}\"";
        Microsoft.AspNetCore.Http.IResult? cached = HttpCache.TryNotModified(HttpContext, etag, modifiedUtc);
        if (cached is not null)
            return StatusCode(StatusCodes.Status304NotModified);
        // The detail can still come back null if the playlist vanishes between the probe and this
        // query, which also yields 404.
        PlaylistDetailDto? detail = await query.GetPlaylistAsync(id, cancellationToken);
        return detail is null
            ? NotFoundProblem("Playlist not found.")
            : Ok(detail);
    }

    /// <summary>
    /// Creates a plain playlist from a trimmed name and returns 201 with its location. A
    /// whitespace-only name is rejected, while the description is passed on untrimmed and may be
    /// null. The DTO repeats the ToDto mapping, and a null Tracks collection counts as zero tracks.
    /// </summary>
    [HttpPost("/api/v1/playlists")]
    public async Task<ActionResult<PlaylistDto>> Create(
        [FromBody] CreatePlaylistDto? body,
        [FromServices] IPlaylistService playlists,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        if (body is null || string.IsNullOrWhiteSpace(body.Name))
            return BadRequestProblem("Playlist name is required.");
        Playlist playlist = await playlists.CreatePlaylistAsync(body.Name.Trim(), body.Description, cancellationToken);
        bus.Publish(new PlaylistChangedEvent(playlist.Id, "created"));
        PlaylistDto dto = new(
            playlist.Id,
            playlist.Name,
            playlist.Description,
            playlist.PlaylistType,
            playlist.Tracks?.Count ?? 0,
            playlist.PlayCount,
            playlist.CreatedAt,
            playlist.UpdatedAt,
            playlist.LastPlayedAt,
            playlist.ThumbnailTrackId);
        return Created($"/api/v1/playlists/{playlist.Id}", dto);
    }

    /// <summary>
    /// Loads the playlist without tracking, together with its config, the seeds and each seed's
    /// track. Loading the seed track is what lets ToDynamicSettings label track seeds as "Artist —
    /// Title". A playlist that exists but has no DynamicConfig gets the same 404 as a missing one.
    /// </summary>
    [HttpGet("/api/v1/playlists/{id}/dynamic")]
    public async Task<ActionResult<DynamicPlaylistSettingsDto>> DynamicSettings(
        int id,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        CancellationToken cancellationToken)
    {
        await using PelvaZoDbContext db = await factory.CreateDbContextAsync(cancellationToken);
        Playlist? playlist = await db.Playlists
            .AsNoTracking()
            .Include(item => item.DynamicConfig)
            .ThenInclude(config => config.Seeds)
            .ThenInclude(seed => seed.SeedTrack)
            .SingleOrDefaultAsync(item => item.Id == id, cancellationToken);
        return playlist?.DynamicConfig is null
            ? NotFoundProblem("Dynamic playlist not found.")
            : Ok(ToDynamicSettings(playlist));
    }

    /// <summary>
    /// Validation runs against the same context before anything is built, so an invalid body never
    /// adds a row. ApplyDynamicSettings writes Name and MaxTrackCount again and fills the fresh
    /// config. Because the config starts empty, a null optional tag list stays null.
    /// </summary>
    [HttpPost("/api/v1/playlists/dynamic")]
    public async Task<ActionResult<DynamicPlaylistSettingsDto>> CreateDynamic(
        [FromBody] DynamicPlaylistSettingsDto body,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        await using PelvaZoDbContext db = await factory.CreateDbContextAsync(cancellationToken);
        string? validationError = await ValidateDynamicSettingsAsync(db, body, cancellationToken);
        if (validationError is not null)
            return BadRequestProblem(validationError);
        Playlist playlist = new()
        {
            Name = body.Name.Trim(),
            PlaylistType = "dynamic",
            CanAutoGrow = true,
            MaxTrackCount = body.ResultLimit,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            DynamicConfig = new DynamicPlaylistConfig { AlgorithmVersion = 1 },
        };
        ApplyDynamicSettings(playlist, body);
        db.Playlists.Add(playlist);
        // The playlist Id is read only after SaveChangesAsync, which is when EF Core fills in a
        // store-generated key; the event and the Location header both depend on it.
        await db.SaveChangesAsync(cancellationToken);
        bus.Publish(new PlaylistChangedEvent(playlist.Id, "created"));
        // The new seeds were built with only SeedTrackId set and the validation query did not
        // track any tracks, so track seeds in this response are labelled with their SeedValue
        // rather than "Artist — Title".
        return Created(
            "/api/v1/playlists/{id}/dynamic".Replace("{id}", playlist.Id.ToString(), StringComparison.Ordinal),
            ToDynamicSettings(playlist));
    }

    /// <summary>
    /// Body validation runs before the lookup, so an invalid body returns 400 even when the
    /// playlist does not exist. The playlist is loaded with tracking so that the changes below are
    /// saved by SaveChangesAsync.
    /// </summary>
    [HttpPut("/api/v1/playlists/{id}/dynamic")]
    public async Task<IActionResult> UpdateDynamic(
        int id,
        [FromBody] DynamicPlaylistSettingsDto body,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        await using PelvaZoDbContext db = await factory.CreateDbContextAsync(cancellationToken);
        string? validationError = await ValidateDynamicSettingsAsync(db, body, cancellationToken);
        if (validationError is not null)
            return BadRequestProblem(validationError);
        Playlist? playlist = await db.Playlists
            .Include(item => item.DynamicConfig)
            .ThenInclude(config => config.Seeds)
            .SingleOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (playlist?.DynamicConfig is null)
            return NotFoundProblem("Dynamic playlist not found.");
        // Every stored seed row is marked for deletion; ApplyDynamicSettings then assigns a new
        // list, so after the save only the seeds in the body remain.
        db.DynamicPlaylistSeeds.RemoveRange(playlist.DynamicConfig.Seeds);
        ApplyDynamicSettings(playlist, body);
        playlist.UpdatedAt = DateTime.UtcNow;
        // Clearing LastGeneratedAt leaves the config with no generation time recorded under the
        // new settings.
        playlist.DynamicConfig.LastGeneratedAt = null;
        await db.SaveChangesAsync(cancellationToken);
        bus.Publish(new PlaylistChangedEvent(id, "updated"));
        return NoContent();
    }

    /// <summary>
    /// A Name in the body takes priority: it renames the playlist and carries along the sent
    /// description, or the existing one when none is sent. With only a Description, just that is
    /// updated, and an empty string is stored as given. When both are null nothing is changed, but
    /// the event is still published and 204 returned.
    /// </summary>
    [HttpPatch("/api/v1/playlists/{id}")]
    public async Task<IActionResult> Update(
        int id,
        [FromBody] UpdatePlaylistDto? body,
        [FromServices] IPlaylistService playlists,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        if (body is null)
            return BadRequestProblem("Request body required.");
        Playlist? existing = await playlists.GetPlaylistByIdAsync(id, cancellationToken);
        if (existing is null)
            return NotFoundProblem("Playlist not found.");
        if (body.Name is not null)
        {
            if (string.IsNullOrWhiteSpace(body.Name))
                return BadRequestProblem("Playlist name cannot be blank.");
            await playlists.RenamePlaylistAsync(
                id,
                body.Name.Trim(),
                body.Description ?? existing.Description,
                cancellationToken);
        }
        else if (body.Description is not null)
        {
            await playlists.UpdateDescriptionAsync(id, body.Description, cancellationToken);
        }
        bus.Publish(new PlaylistChangedEvent(id, "updated"));
        return NoContent();
    }

    [HttpDelete("/api/v1/playlists/{id}")]
    public async Task<IActionResult> Delete(
        int id,
        [FromServices] IPlaylistService playlists,
        [FromServices] IQueueService queue,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        Playlist? playlist = await playlists.GetPlaylistByIdAsync(id, cancellationToken);
        if (playlist is null)
            return NotFoundProblem("Playlist not found.");
        // The playlist's items leave the active queue through the queue's own removal, which closes
        // their positions, before the delete would take them out by cascade and leave a gap.
        await using PelvaZoDbContext db = await factory.CreateDbContextAsync(cancellationToken);
        // Only items in active queue sessions are collected, and only their ids, since the queue
        // service removes by id.
        List<int> queued = await db.QueueItems.Where(item => item.PlaylistId == id && item.QueueSession.IsActive)
            .Select(item => item.Id).ToListAsync(cancellationToken);
        if (queued.Count > 0)
            await queue.RemoveItemsAsync(queued, cancellationToken);
        await playlists.DeletePlaylistAsync(id, cancellationToken);
        bus.Publish(new PlaylistChangedEvent(id, "deleted"));
        // The session event goes out only when queue items were actually removed.
        if (queued.Count > 0)
            bus.Publish(new RemoteSessionChangedEvent("queue"));
        return NoContent();
    }

    /// <summary>
    /// Any non-positive or unknown id rejects the whole request, unlike Import, which skips unknown
    /// ids. The existence check uses the distinct ids, but the original list, duplicates included,
    /// goes to the service; for example [5, 5, 9] checks {5, 9} and then passes [5, 5, 9].
    /// </summary>
    [HttpPost("/api/v1/playlists/{id}/tracks")]
    public async Task<IActionResult> AddTracks(
        int id,
        [FromBody] AddPlaylistTracksDto? body,
        [FromServices] IPlaylistService playlists,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        if (body?.TrackIds is not { Count: > 0 } || body.TrackIds.Any(trackId => trackId < 1))
            return BadRequestProblem("TrackIds must contain positive ids.");
        Playlist? playlist = await playlists.GetPlaylistByIdAsync(id, cancellationToken);
        if (playlist is null)
            return NotFoundProblem("Playlist not found.");

        int[] uniqueIds = body.TrackIds.Distinct().ToArray();
        await using PelvaZoDbContext db = await factory.CreateDbContextAsync(cancellationToken);
        HashSet<int> existing = await db.Tracks.AsNoTracking()
            .Where(track => uniqueIds.Contains(track.Id))
            .Select(track => track.Id)
            .ToHashSetAsync(cancellationToken);
        int[] missing = uniqueIds.Where(trackId => !existing.Contains(trackId)).ToArray();
        if (missing.Length > 0)
            return BadRequestProblem("One or more track ids were not found.");
        await playlists.AddTracksAsync(id, body.TrackIds, cancellationToken);
        bus.Publish(new PlaylistChangedEvent(id, "tracks-added"));
        return NoContent();
    }

    /// <summary>
    /// Checks only that the ids are positive and that the playlist exists; the ids are not checked
    /// against the playlist's tracks before the service call.
    /// </summary>
    [HttpPost("/api/v1/playlists/{id}/tracks/batch/remove")]
    public async Task<IActionResult> RemoveTracks(
        int id,
        [FromBody] PlaylistTrackBatchDto? body,
        [FromServices] IPlaylistService playlists,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        if (body?.TrackIds is not { Count: > 0 } || body.TrackIds.Any(trackId => trackId < 1))
            return BadRequestProblem("TrackIds must contain positive ids.");
        if (await playlists.GetPlaylistByIdAsync(id, cancellationToken) is null)
            return NotFoundProblem("Playlist not found.");
        await playlists.RemoveTracksAsync(id, body.TrackIds, cancellationToken);
        bus.Publish(new PlaylistChangedEvent(id, "tracks-removed"));
        return NoContent();
    }

    /// <summary>
    /// Direction must be exactly -1 or 1, so 0 or 2 get 400 before any lookup.
    /// </summary>
    [HttpPatch("/api/v1/playlists/{id}/tracks/batch")]
    public async Task<IActionResult> MoveTracks(
        int id,
        [FromBody] MovePlaylistTracksDto? body,
        [FromServices] IPlaylistService playlists,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        if (body?.TrackIds is not { Count: > 0 } || body.TrackIds.Any(trackId => trackId < 1)
            || body.Direction is not (-1 or 1))
            return BadRequestProblem("TrackIds and Direction must identify selected tracks and a direction of -1 or 1.");
        if (await playlists.GetPlaylistByIdAsync(id, cancellationToken) is null)
            return NotFoundProblem("Playlist not found.");
        await playlists.MoveTracksAsync(id, body.TrackIds, body.Direction, cancellationToken);
        bus.Publish(new PlaylistChangedEvent(id, "reordered"));
        return NoContent();
    }

    [HttpDelete("/api/v1/playlists/{id}/tracks/{trackId}")]
    public async Task<IActionResult> RemoveTrack(
        int id,
        int trackId,
        [FromServices] IPlaylistService playlists,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        Playlist? playlist = await playlists.GetPlaylistByIdAsync(id, cancellationToken);
        if (playlist is null)
            return NotFoundProblem("Playlist not found.");
        await playlists.RemoveTrackAsync(id, trackId, cancellationToken);
        bus.Publish(new PlaylistChangedEvent(id, "tracks-removed"));
        return NoContent();
    }

    /// <summary>
    /// Only the lower bound of NewPosition is checked here; zero is allowed.
    /// </summary>
    [HttpPatch("/api/v1/playlists/{id}/tracks/{trackId}")]
    public async Task<IActionResult> MoveTrack(
        int id,
        int trackId,
        [FromBody] MovePlaylistTrackDto? body,
        [FromServices] IPlaylistService playlists,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        if (body is null)
            return BadRequestProblem("Request body required.");
        if (body.NewPosition < 0)
            return BadRequestProblem("NewPosition must be zero or greater.");
        Playlist? playlist = await playlists.GetPlaylistByIdAsync(id, cancellationToken);
        if (playlist is null)
            return NotFoundProblem("Playlist not found.");
        await playlists.MoveTrackAsync(id, trackId, body.NewPosition, cancellationToken);
        bus.Publish(new PlaylistChangedEvent(id, "reordered"));
        return NoContent();
    }

    /// <summary>
    /// Returns up to limit history entries mapped one-to-one into DTOs, with no playlist existence
    /// check in this method.
    /// </summary>
    [HttpGet("/api/v1/playlists/{id}/generation-history")]
    public async Task<ActionResult<IReadOnlyList<PlaylistGenerationHistoryDto>>> GenerationHistory(
        int id,
        [FromQuery] int limit,
        [FromServices] IPlaylistService playlists,
        CancellationToken cancellationToken)
    {
        // A missing query value binds to 0 for the non-nullable int, so absent and explicit 0 both
        // become 5; -1 or 51 then fail the range check.
        limit = limit == 0 ? 5 : limit;
        if (limit < 1 || limit > 50)
            return BadRequestProblem("limit must be between 1 and 50.");
        List<PlaylistGenerationHistory> history = await playlists.GetGenerationHistoryAsync(id, limit, cancellationToken);
        return Ok(history.Select(item => new PlaylistGenerationHistoryDto(
            item.Id,
            item.PlaylistId,
            item.GeneratedAt,
            item.ConfigSnapshot,
            item.TrackCount,
            item.AvgSimilarityScore,
            item.MinSimilarityScore,
            item.MaxSimilarityScore,
            item.GenerationDurationMs,
            item.AiCurationStatus,
            item.AiCurationProviderName,
            item.AiGeneratedDescription,
            item.AiGeneratedCurationHintsJson,
            item.AiCurationMessage)).ToList());
    }

    /// <summary>
    /// The generator is resolved optionally, so a host that does not register one gets 503 instead
    /// of a resolution failure. A missing body means no top-up.
    /// </summary>
    [HttpPost("/api/v1/playlists/{id}/generate")]
    public async Task<IActionResult> Generate(
        int id,
        [FromBody] GeneratePlaylistDto? body,
        [FromServices] IServiceProvider services,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        IPlaylistGeneratorService? generator = services.GetService<IPlaylistGeneratorService>();
        if (generator is null)
            return Problem(
                detail: "This server host does not provide a playlist generator.",
                statusCode: StatusCodes.Status503ServiceUnavailable,
                title: "Playlist generation unavailable");
        try
        {
            // Only InvalidOperationException is turned into 400 with its message; any other
            // exception propagates and no event is published.
            await generator.GenerateAsync(id, progress: null, cancellationToken, body?.TopUp ?? false);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequestProblem(ex.Message);
        }
        bus.Publish(new PlaylistChangedEvent(id, "generated"));
        return NoContent();
    }

    /// <summary>
    /// Thin pass-through to the service with no existence check here; the event is published once
    /// the service call returns.
    /// </summary>
    [HttpPost("/api/v1/playlists/{id}/curation/promote")]
    public async Task<IActionResult> PromoteCuration(
        int id,
        [FromServices] IPlaylistService playlists,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        await playlists.PromoteGeneratedDescriptionAsync(id, cancellationToken);
        bus.Publish(new PlaylistChangedEvent(id, "curation-promoted"));
        return NoContent();
    }

    /// <summary>
    /// Same shape as PromoteCuration, but clears the generated curation instead.
    /// </summary>
    [HttpDelete("/api/v1/playlists/{id}/curation")]
    public async Task<IActionResult> ClearCuration(
        int id,
        [FromServices] IPlaylistService playlists,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        await playlists.ClearGeneratedCurationAsync(id, cancellationToken);
        bus.Publish(new PlaylistChangedEvent(id, "curation-cleared"));
        return NoContent();
    }

    /// <summary>
    /// Wraps the service's excluded-track count in a DTO without checking here that the playlist
    /// exists.
    /// </summary>
    [HttpGet("/api/v1/playlists/{id}/exclusions")]
    public async Task<ActionResult<ExcludedTrackCountDto>> ExclusionCount(
        int id,
        [FromServices] IPlaylistService playlists,
        CancellationToken cancellationToken)
    {
        int count = await playlists.GetExcludedTrackCountAsync(id, cancellationToken);
        return Ok(new ExcludedTrackCountDto(count));
    }

    /// <summary>
    /// Clears the playlist's excluded tracks through the service and then reports the change on the
    /// bus.
    /// </summary>
    [HttpDelete("/api/v1/playlists/{id}/exclusions")]
    public async Task<IActionResult> ClearExclusions(
        int id,
        [FromServices] IPlaylistService playlists,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        await playlists.ClearExcludedTracksAsync(id, cancellationToken);
        bus.Publish(new PlaylistChangedEvent(id, "exclusions-cleared"));
        return NoContent();
    }

    /// <summary>Exports a playlist as M3U or PLS in its stored order.</summary>
    [HttpGet("/api/v1/playlists/{id}/export/{format}")]
    public async Task<IActionResult> Export(
        int id,
        string format,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromServices] FavoritesPlaylistReconciler favorites,
        CancellationToken cancellationToken)
    {
        // Lowercasing accepts "M3U" or "Pls" and also fixes the file extension used in the
        // download name.
        format = format.ToLowerInvariant();
        if (format is not "m3u" and not "pls")
            return BadRequestProblem("format must be m3u or pls.");
        await using PelvaZoDbContext db = await factory.CreateDbContextAsync(cancellationToken);
        Playlist? playlist = await db.Playlists.AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (playlist is null)
            return NotFoundProblem("Playlist not found.");
        // For the favorites playlist, reconciliation runs before the track query, so the rows read
        // afterwards include its result. An InvalidOperationException from it becomes 409.
        if (playlist.PlaylistType == "favorites")
        {
            try { await favorites.ReconcileAsync(cancellationToken); }
            catch (InvalidOperationException ex) { return Problem(ex.Message, statusCode: 409, title: "Favorites conflict"); }
        }
        // Rows are ordered by Position and projected with their joined track, so only the four
        // columns the builders need are read.
        var tracks = await db.PlaylistTracks.AsNoTracking().Where(item => item.PlaylistId == id)
            .OrderBy(item => item.Position).Select(item => new TransferTrack(
                item.TrackId,
                item.Track.Artist,
                item.Track.Title,
                item.Track.DurationMs)).ToListAsync(cancellationToken);
        string content = format == "m3u" ? BuildM3u(tracks) : BuildPls(tracks);
        // Encoding.UTF8.GetBytes emits no byte order mark; the content type and the
        // playlist-{id}.{format} name follow the chosen format.
        return File(Encoding.UTF8.GetBytes(content), format == "m3u" ? "audio/x-mpegurl" : "audio/x-scpls", $"playlist-{id}.{format}");
    }

    /// <summary>Imports pelvazo://track/{id} entries, preserving order and skipping unknown tracks.</summary>
    [HttpPost("/api/v1/playlists/import")]
    public async Task<ActionResult<PlaylistDto>> Import(
        [FromBody] PlaylistTransferDto? body,
        [FromServices] IPlaylistService playlists,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        // The checks run in order: name, then format (case-insensitive), then non-blank content.
        // Only then is anything parsed or created.
        if (body is null || string.IsNullOrWhiteSpace(body.Name))
            return BadRequestProblem("A playlist name is required.");
        if (!string.Equals(body.Format, "m3u", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(body.Format, "pls", StringComparison.OrdinalIgnoreCase))
            return BadRequestProblem("format must be m3u or pls.");
        if (string.IsNullOrWhiteSpace(body.Content))
            return BadRequestProblem("Playlist content is required.");
        // Parsing is all-or-nothing: any bad line or an oversized import yields its error and 400
        // before a playlist is created.
        var parse = TryParseTrackIds(body.Content, body.Format.ToLowerInvariant(), out var trackIds, out string? error);
        if (!parse)
            return BadRequestProblem(error!);
        // The playlist is created before existence is checked, so content whose ids are all
        // unknown still produces an empty playlist.
        Playlist playlist = await playlists.CreatePlaylistAsync(body.Name.Trim(), null, cancellationToken);
        if (trackIds.Count > 0)
        {
            int[] uniqueIds = trackIds.Distinct().ToArray();
            await using PelvaZoDbContext db = await factory.CreateDbContextAsync(cancellationToken);
            HashSet<int> existing = await db.Tracks.AsNoTracking()
                .Where(track => uniqueIds.Contains(track.Id))
                .Select(track => track.Id)
                .ToHashSetAsync(cancellationToken);
            // The filter runs over the parsed list rather than the distinct set, so file order and
            // duplicates survive; for example [7, 99, 7] with 99 missing becomes [7, 7].
            int[] imported = trackIds.Where(existing.Contains).ToArray();
            if (imported.Length > 0)
            {
                await playlists.AddTracksAsync(playlist.Id, imported, cancellationToken);
                // Read back, so the answer counts the tracks just added.
                playlist = await playlists.GetPlaylistByIdAsync(playlist.Id, cancellationToken) ?? playlist;
            }
        }
        bus.Publish(new PlaylistChangedEvent(playlist.Id, "created"));
        // Import answers 200 with the DTO rather than 201.
        return Ok(ToDto(playlist));
    }

    /// <summary>
    /// Turns CR and LF into spaces so a tag value cannot break the line-based M3U or PLS layout;
    /// for example "A\r\nB" becomes "A  B". Null stays null, and appending a null string adds
    /// nothing.
    /// </summary>
    private static string? DisplayMetadata(string? value) => value?.Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// Writes the header, then two lines per track: an EXTINF line with whole seconds and "Artist -
    /// Title", then the track URI. Seconds are truncated, so 215999 ms gives 215, and a null
    /// duration gives 0. Lines end in LF only.
    /// </summary>
    private static string BuildM3u(IReadOnlyList<TransferTrack> tracks)
    {
        StringBuilder builder = new("#EXTM3U\n");
        foreach (TransferTrack track in tracks)
        {
            builder.Append("#EXTINF:").Append((track.DurationMs ?? 0) / 1000)
                .Append(',').Append(DisplayMetadata(track.Artist)).Append(" - ")
                .Append(DisplayMetadata(track.Title)).Append('\n');
            builder.Append("pelvazo://track/").Append(track.Id).Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>
    /// Returns the first error message found, or null when the body is acceptable; callers must
    /// treat any non-null value as a 400.
    /// </summary>
    private static async Task<string?> ValidateDynamicSettingsAsync(
        PelvaZoDbContext db,
        DynamicPlaylistSettingsDto body,
        CancellationToken cancellationToken)
    {
        // The contracts' required members are checked here, since none is implicitly required.
        if (string.IsNullOrWhiteSpace(body.Name))
            return "Playlist name is required.";
        if (body.Seeds is null)
            return "Seeds are required.";
        // The null-conditional also catches null seed elements. Non-track seed types are only
        // required to be non-null.
        if (body.Seeds.Any(seed => seed?.SeedType is null || (seed.SeedType == "track" && seed.SeedTrackId is null)))
            return "Each seed needs a seedType, and a track seed its seedTrackId.";
        // SeedTrackId cannot be null here because of the check above. Distinct ids are compared
        // with the count of matching rows; seeds for tracks 4, 4 and 8 give [4, 8], and if only 4
        // exists then 1 ≠ 2 yields the error. With no track seeds the query is skipped and 0 == 0
        // passes.
        int[] trackIds = body.Seeds.Where(seed => seed.SeedType == "track")
            .Select(seed => seed.SeedTrackId!.Value).Distinct().ToArray();
        int found = trackIds.Length == 0 ? 0 : await db.Tracks.AsNoTracking()
            .CountAsync(track => trackIds.Contains(track.Id), cancellationToken);
        return found == trackIds.Length ? null : "One or more dynamic seed track ids were not found.";
    }

    /// <summary>
    /// Copies the body onto the playlist and its config; the config must already exist, which both
    /// callers ensure. Most tag lists are overwritten directly, so a null there clears the stored
    /// value, while the six fields using MergeOptionalTags keep their stored value when the body
    /// omits them.
    /// </summary>
    private static void ApplyDynamicSettings(Playlist playlist, DynamicPlaylistSettingsDto body)
    {
        playlist.Name = body.Name.Trim();
        playlist.MaxTrackCount = body.ResultLimit;
        DynamicPlaylistConfig config = playlist.DynamicConfig;
        config.ResultLimit = body.ResultLimit;
        config.MinSimilarityThreshold = body.MinSimilarityThreshold;
        config.RequireTopTracksOnly = body.RequireTopTracksOnly;
        config.ExcludeLiveTracks = body.ExcludeLiveTracks;
        config.GenerateAiPlaylistNotes = body.GenerateAiPlaylistNotes;
        // The match is case-sensitive, and anything outside the three names, null included,
        // becomes "Assist"; for example "review" is stored as "Assist".
        config.AiMatchingMode = body.AiMatchingMode is "Off" or "Assist" or "Review" ? body.AiMatchingMode : "Assist";
        config.RequiredGenres = body.RequiredGenres;
        config.RequiredMoods = body.RequiredMoods;
        config.WeightGenre = body.WeightGenre;
        config.WeightSubgenre = body.WeightSubgenre;
        config.WeightTone = body.WeightTone;
        config.WeightMood = body.WeightMood;
        config.WeightVocal = body.WeightVocal;
        config.WeightEra = body.WeightEra;
        config.WeightTempo = body.WeightTempo;
        config.WeightInstrumentation = body.WeightInstrumentation;
        config.WeightLyrical = body.WeightLyrical;
        config.WeightProduction = body.WeightProduction;
        config.EraStartYear = body.EraStartYear;
        config.EraEndYear = body.EraEndYear;
        config.ExcludedGenres = body.ExcludedGenres;
        config.ExcludedMoods = body.ExcludedMoods;
        config.ExcludedThemes = body.ExcludedThemes;
        config.ExcludedInstruments = body.ExcludedInstruments;
        config.RequiredLanguage = body.RequiredLanguage;
        config.RequiredSubgenres = MergeOptionalTags(body.RequiredSubgenres, config.RequiredSubgenres);
        config.ExcludedSubgenres = MergeOptionalTags(body.ExcludedSubgenres, config.ExcludedSubgenres);
        config.RequiredThemes = MergeOptionalTags(body.RequiredThemes, config.RequiredThemes);
        config.RequiredInstruments = MergeOptionalTags(body.RequiredInstruments, config.RequiredInstruments);
        config.RequiredVocalTypes = MergeOptionalTags(body.RequiredVocalTypes, config.RequiredVocalTypes);
        config.RequiredProductionStyles = MergeOptionalTags(body.RequiredProductionStyles, config.RequiredProductionStyles);
        // This flag can only be cleared here: false clears it, and any other value leaves the
        // stored value as it is.
        if (body.LegacyTagFiltersPending == false)
            config.LegacyTagFiltersPending = false;
        // New seed entities are built from the body, so callers that already had seeds must remove
        // the old rows themselves, as UpdateDynamic does.
        config.Seeds = body.Seeds.Select(seed => new DynamicPlaylistSeed
        {
            SeedType = seed.SeedType,
            SeedValue = seed.SeedValue,
            SeedTrackId = seed.SeedTrackId,
        }).ToList();
    }

    /// <summary>
    /// Null keeps the saved value, blank clears it to null, and anything else replaces it. For
    /// example null over "jazz" stays "jazz", "  " gives null, and "rock" gives "rock".
    /// </summary>
    private static string? MergeOptionalTags(string? sent, string? saved) =>
        sent is null ? saved : (string.IsNullOrWhiteSpace(sent) ? null : sent);

    /// <summary>
    /// Requires a non-null DynamicConfig, which the callers check or create first. ResultLimit
    /// comes from the config rather than from the playlist's MaxTrackCount.
    /// </summary>
    private static DynamicPlaylistSettingsDto ToDynamicSettings(Playlist playlist)
    {
        DynamicPlaylistConfig c = playlist.DynamicConfig!;
        return new DynamicPlaylistSettingsDto(
            playlist.Id,
            playlist.Name,
            c.ResultLimit,
            c.MinSimilarityThreshold,
            c.RequireTopTracksOnly,
            c.ExcludeLiveTracks,
            c.GenerateAiPlaylistNotes,
            c.RequiredGenres,
            c.RequiredMoods,
            c.WeightGenre,
            c.WeightSubgenre,
            c.WeightTone,
            c.WeightMood,
            c.WeightVocal,
            c.WeightEra,
            c.WeightTempo,
            c.WeightInstrumentation,
            c.WeightLyrical,
            c.WeightProduction,
            c.EraStartYear,
            c.EraEndYear,
            c.ExcludedGenres,
            c.ExcludedMoods,
            c.ExcludedThemes,
            c.ExcludedInstruments,
            c.RequiredLanguage,
            c.Seeds.Select(seed => new DynamicPlaylistSeedDto(
                seed.SeedType,
                seed.SeedValue,
                seed.SeedTrackId,
                seed.SeedType == "track" && seed.SeedTrack is not null
                    ? $"{seed.SeedTrack.Artist} — {seed.SeedTrack.Title}"
                    : seed.SeedValue)).ToList(),
            c.AiMatchingMode,
            c.RequiredSubgenres,
            c.ExcludedSubgenres,
            c.RequiredThemes,
            c.RequiredInstruments,
            c.RequiredVocalTypes,
            c.RequiredProductionStyles,
            c.LegacyTagFiltersPending);
    }

    /// <summary>
    /// Entries are numbered from 1, each with File, Title and Length lines, and the file ends with
    /// the count and Version=2. An empty list gives just the header, NumberOfEntries=0 and
    /// Version=2.
    /// </summary>
    private static string BuildPls(IReadOnlyList<TransferTrack> tracks)
    {
        StringBuilder builder = new("[playlist]\n");
        for (int index = 0; index < tracks.Count; index++)
        {
            TransferTrack track = tracks[index];
            int display = index + 1;
            builder.Append("File").Append(display).Append('=').Append("pelvazo://track/").Append(track.Id).Append('\n');
            builder.Append("Title").Append(display).Append('=')
                .Append(DisplayMetadata(track.Artist)).Append(" - ").Append(DisplayMetadata(track.Title)).Append('\n');
            builder.Append("Length").Append(display).Append('=').Append((track.DurationMs ?? 0) / 1000).Append('\n');
        }
        return builder.Append("NumberOfEntries=").Append(tracks.Count).Append("\nVersion=2\n").ToString();
    }

    /// <summary>
    /// StringReader.ReadLine splits on CR, LF or CRLF. The length cap is checked on the raw line
    /// before anything else. For M3U, blank and '#' lines are skipped, which covers the header and
    /// the EXTINF lines. For PLS, a value equal to the raw line means it was not a File entry, so
    /// [playlist], TitleN, LengthN and the footer are skipped. Any other line that is not a track
    /// URI fails the whole parse.
    /// </summary>
    private static bool TryParseTrackIds(string content, string format, out List<int> trackIds, out string? error)
    {
        trackIds = [];
        error = null;
        using StringReader reader = new(content);
        while (reader.ReadLine() is { } raw)
        {
            if (raw.Length > RemoteRequestLimits.MaxPlaylistLineLength)
            {
                error = $"Playlist lines must be {RemoteRequestLimits.MaxPlaylistLineLength} characters or fewer.";
                return false;
            }
            string value = format == "m3u" ? raw.Trim() : ParsePlsFileValue(raw);
            if (string.IsNullOrWhiteSpace(value) || value.StartsWith('#') || (format == "pls" && value == raw))
                continue;
            if (!TryParseTrackUri(value, out int trackId))
            {
                error = "Playlist entries must use pelvazo://track/{id} identifiers.";
                return false;
            }
            trackIds.Add(trackId);
            // The check follows the add, so exactly the maximum is allowed and one more fails.
            // Duplicates count toward the limit.
            if (trackIds.Count > RemoteRequestLimits.MaxPlaylistImportEntries)
            {
                error = $"Playlist imports may contain at most {RemoteRequestLimits.MaxPlaylistImportEntries} entries.";
                return false;
            }
        }
        return true;
    }

    private static string ParsePlsFileValue(string line)
    {
        if (!line.StartsWith("File", StringComparison.OrdinalIgnoreCase))
            return line;
        int separator = line.IndexOf('=');
        return separator < 0 ? line : line[(separator + 1)..].Trim();
    }

    private static bool TryParseTrackUri(string value, out int trackId)
    {
        trackId = 0;
        return value.StartsWith("pelvazo://track/", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(value["pelvazo://track/".Length..], out trackId)
            && trackId > 0;
    }

    /// <summary>
    /// A null Tracks collection counts as 0, so the count is only as complete as whatever was
    /// loaded into Tracks.
    /// </summary>
    private static PlaylistDto ToDto(Playlist playlist) => new(
        playlist.Id,
        playlist.Name,
        playlist.Description,
        playlist.PlaylistType,
        playlist.Tracks?.Count ?? 0,
        playlist.PlayCount,
        playlist.CreatedAt,
        playlist.UpdatedAt,
        playlist.LastPlayedAt,
        playlist.ThumbnailTrackId);

    /// <summary>
    /// Holds only the columns export writes; a null DurationMs is written as 0 seconds.
    /// </summary>
    private sealed record TransferTrack(int Id, string? Artist, string? Title, int? DurationMs);
}
