/*
 * Serves the remote library API over HTTP. Each action checks its route, query or body input,
 * turns bad input into a 400 problem, and hands the lookup to the injected library query service,
 * artwork provider, media locator or transcoding service. The track, album and artist list actions
 * and the single-track action first compute a cache tag from the database. When the client's
 * cached copy still matches, they answer 304, so the heavier query runs only on a miss. Streaming
 * serves either the original file with range support or an AAC transcode, and records the bytes
 * sent once the response completes. PatchTrack and RecordPlay change track rows through their own
 * database context and then publish TrackUpdatedEvent.
 */
using System.Collections.Generic;
using System.Linq;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Remote.Server.Endpoints;
using PelvaZo.Remote.Server.Internal;
using PelvaZo.Remote.Server.Transcoding;
using PelvaZo.Services.Events;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Remote.Server.Controllers;

/// <summary>
/// Track library, artwork, stream, and play-history API (<c>/api/v1/library/*</c>,
/// <c>/api/v1/tracks/*</c>). Authenticated.
/// </summary>
[ApiController]
[Authorize]
public sealed class LibraryController : RemoteApiControllerBase
{
    /// <summary>
    /// Parameters are validated before the version probe, so malformed input never costs a database
    /// round trip. The weak list tag is built from both probe values, so a change in either the
    /// latest update time or the count yields a new tag and the full page is queried.
    /// </summary>
    [HttpGet("/api/v1/tracks")]
    public async Task<ActionResult<PagedResult<TrackDto>>> Tracks(
        [FromServices] IRemoteLibraryQueryService query,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromQuery] TrackQueryParameters parameters,
        CancellationToken cancellationToken)
    {
        if (!parameters.TryBuild(out var request, out var error))
        {
            // TryBuild returning false implies an error message, and the null-forgiving operator
            // relies on that; the same pattern repeats in every action that builds a track
            // request.
            return BadRequestProblem(error!);
        }
        var (maxUpdated, total) = await LibraryVersionProbe.ProbeAsync(factory, cancellationToken);
        // A non-null result from TryNotModified counts as a match. The object itself is discarded
        // and a bare 304 is returned instead.
        if (HttpCache.TryNotModified(HttpContext, HttpCache.WeakListTag(maxUpdated, total), maxUpdated) is not null)
        {
            return StatusCode(StatusCodes.Status304NotModified);
        }
        var page = await query.QueryTracksAsync(request, cancellationToken);
        return Ok(page);
    }

    /// <summary>
    /// Freshness is checked against just the row's UpdatedAt column before the full DTO is built.
    /// PatchTrack and RecordPlay both bump UpdatedAt, so their writes change this strong tag.
    /// </summary>
    [HttpGet("/api/v1/tracks/{id}")]
    public async Task<ActionResult<TrackDto>> Track(
        int id,
        [FromServices] IRemoteLibraryQueryService query,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        CancellationToken cancellationToken)
    {
        DateTime? updated;
        // The context only serves this one column lookup and is disposed before the cache check
        // and the service call.
        await using (var db = await factory.CreateDbContextAsync(cancellationToken))
        {
            updated = await db.Tracks.Where(track => track.Id == id).Select(track => track.UpdatedAt).FirstOrDefaultAsync(cancellationToken);
        }
        if (updated is null)
        {
            return NotFoundProblem("Track not found.");
        }
        if (HttpCache.TryNotModified(HttpContext, HttpCache.StrongRowTag(updated.Value), updated.Value) is not null)
        {
            return StatusCode(StatusCodes.Status304NotModified);
        }
        // The track is read a second time through the query service, so a row removed between the
        // two reads still ends in 404 rather than an empty 200.
        var track = await query.GetTrackAsync(id, cancellationToken);
        return track is null ? NotFoundProblem("Track not found.") : Ok(track);
    }

    [HttpGet("/api/v1/tracks/{id}/details")]
    public async Task<ActionResult<BrowseTrackDto>> TrackDetails(
        int id,
        [FromServices] IRemoteLibraryQueryService query,
        CancellationToken cancellationToken)
    {
        // No cache check here; the details come straight from the query service, and a null result
        // becomes 404.
        var details = await query.GetTrackDetailsAsync(id, cancellationToken);
        return details is null ? NotFoundProblem("Track not found.") : Ok(details);
    }

    /// <summary>
    /// maxResults is optional: a null value matches neither relational pattern, passes the check
    /// and is forwarded as null. For example, 0 or 5001 gives 400, while 1 and 5000 are both
    /// accepted.
    /// </summary>
    [HttpGet("/api/v1/library/tracks/search")]
    public async Task<ActionResult<IReadOnlyList<TrackSearchResultDto>>> SearchTracks(
        [FromServices] IRemoteLibraryQueryService query,
        [FromQuery] TrackQueryParameters parameters,
        [FromQuery] int? maxResults,
        CancellationToken cancellationToken)
    {
        if (!parameters.TryBuild(out var request, out var error))
        {
            return BadRequestProblem(error!);
        }
        if (maxResults is < 1 or > 5000)
        {
            return BadRequestProblem("maxResults must be between 1 and 5000.");
        }
        return Ok(await query.SearchTracksAsync(request, maxResults, cancellationToken));
    }

    [HttpGet("/api/v1/library/artists")]
    public async Task<ActionResult<IReadOnlyList<ArtistSummaryDto>>> BrowseArtists(
        [FromServices] IRemoteLibraryQueryService query,
        [FromQuery] TrackQueryParameters parameters,
        CancellationToken cancellationToken)
    {
        if (!parameters.TryBuild(out var request, out var error))
        {
            return BadRequestProblem(error!);
        }
        // Only the text query and filter of the built request reach the summary lookup; any other
        // parts of the request are not used by this action.
        return Ok(await query.GetArtistSummariesAsync(request.Query, request.Filter, cancellationToken));
    }

    [HttpGet("/api/v1/library/albums")]
    public async Task<ActionResult<IReadOnlyList<AlbumSummaryDto>>> BrowseAlbums(
        [FromServices] IRemoteLibraryQueryService query,
        [FromQuery] TrackQueryParameters parameters,
        [FromQuery] string? artistName,
        CancellationToken cancellationToken)
    {
        if (!parameters.TryBuild(out var request, out var error))
        {
            return BadRequestProblem(error!);
        }
        // artistName is optional; when it is null, the null-conditional length is null, the
        // comparison is false, and the value is passed on as null.
        if (artistName?.Length > 256)
        {
            return BadRequestProblem("artistName must be 256 characters or fewer.");
        }
        return Ok(await query.GetAlbumSummariesAsync(request.Query, artistName, request.Filter, cancellationToken));
    }

    [HttpGet("/api/v1/artists/{name}")]
    public async Task<ActionResult<ArtistDetailsResponseDto>> ArtistDetails(
        string name,
        [FromServices] IRemoteLibraryQueryService query,
        CancellationToken cancellationToken)
    {
        // Decoding comes before validation, so an escaped name such as "A%20B" is checked and
        // queried as "A B".
        var value = DecodeSegment(name);
        if (!ValidValue(value))
        {
            return BadRequestProblem("Artist name is invalid.");
        }
        var details = await query.GetArtistDetailsAsync(value, cancellationToken);
        // The service returns a details object even for an unknown artist, so zero total tracks is
        // what signals not found.
        return details.TotalTracks == 0 ? NotFoundProblem("Artist not found.") : Ok(details);
    }

    [HttpGet("/api/v1/artists/{name}/tracks")]
    public async Task<ActionResult<IReadOnlyList<BrowseTrackDto>>> ArtistTracks(
        string name,
        [FromServices] IRemoteLibraryQueryService query,
        CancellationToken cancellationToken)
    {
        var value = DecodeSegment(name);
        // Unlike ArtistDetails, an artist with no tracks yields 200 with an empty list, not 404.
        return ValidValue(value)
            ? Ok(await query.GetTracksByArtistAsync(value, cancellationToken))
            : BadRequestProblem("Artist name is invalid.");
    }

    [HttpGet("/api/v1/albums/{id}")]
    public async Task<ActionResult<AlbumDetailsResponseDto>> AlbumDetails(
        string id,
        [FromServices] IRemoteLibraryQueryService query,
        CancellationToken cancellationToken)
    {
        // One encoded album id carries both the album and the artist value; a string TryDecode
        // rejects never reaches the service.
        if (!AlbumIdCodec.TryDecode(id, out var album, out var artist))
        {
            return BadRequestProblem("Album id is invalid.");
        }
        var details = await query.GetAlbumDetailsAsync(album, artist, cancellationToken);
        // As with artists, an empty track list on the returned details is treated as not found.
        return details.Tracks.Count == 0 ? NotFoundProblem("Album not found.") : Ok(details);
    }

    [HttpGet("/api/v1/albums/{id}/tracks")]
    public async Task<ActionResult<IReadOnlyList<BrowseTrackDto>>> AlbumTracks(
        string id,
        [FromServices] IRemoteLibraryQueryService query,
        CancellationToken cancellationToken)
    {
        // A well-formed id that matches nothing returns 200 with an empty list.
        return AlbumIdCodec.TryDecode(id, out var album, out var artist)
            ? Ok(await query.GetTracksByAlbumAsync(album, artist, cancellationToken))
            : BadRequestProblem("Album id is invalid.");
    }

    /// <summary>
    /// The optional "q" text only has a length cap; null or empty text is forwarded as-is.
    /// </summary>
    [HttpGet("/api/v1/library/facets/genres")]
    public async Task<ActionResult<IReadOnlyList<FacetBrowseResultDto>>> GenreFacets(
        [FromServices] IRemoteLibraryQueryService query,
        [FromQuery(Name = "q")] string? text,
        CancellationToken cancellationToken)
    {
        if (text?.Length > 256)
        {
            return BadRequestProblem("q must be 256 characters or fewer.");
        }
        return Ok(await query.GetGenreFacetsAsync(text, cancellationToken));
    }

    [HttpGet("/api/v1/library/facets/moods")]
    public async Task<ActionResult<IReadOnlyList<FacetBrowseResultDto>>> MoodFacets(
        [FromServices] IRemoteLibraryQueryService query,
        [FromQuery(Name = "q")] string? text,
        CancellationToken cancellationToken)
    {
        // Same 256-character cap and null handling as the genre facets.
        if (text?.Length > 256)
        {
            return BadRequestProblem("q must be 256 characters or fewer.");
        }
        return Ok(await query.GetMoodFacetsAsync(text, cancellationToken));
    }

    [HttpGet("/api/v1/library/facets/tracks")]
    public async Task<ActionResult<IReadOnlyList<FacetGroupDto>>> TrackFacets(
        [FromServices] IRemoteLibraryQueryService query,
        [FromQuery] TrackQueryParameters parameters,
        CancellationToken cancellationToken)
    {
        if (!parameters.TryBuild(out var request, out var error))
        {
            return BadRequestProblem(error!);
        }
        // Note the argument order here: the filter goes first and the text query second, the
        // reverse of the summary lookups.
        return Ok(await query.GetTrackFacetsAsync(request.Filter, request.Query, cancellationToken));
    }

    [HttpGet("/api/v1/library/values/{dimension}")]
    public async Task<ActionResult<IReadOnlyList<string>>> AvailableValues(
        string dimension,
        [FromServices] IRemoteLibraryQueryService query,
        CancellationToken cancellationToken)
    {
        // Whitelist compared case-insensitively, but the dimension is forwarded in the caller's
        // casing: "Genre" passes and reaches the service as "Genre", not "genre".
        string[] allowed = ["genre", "subgenre", "mood", "theme", "instrument", "vocaltype", "productionstyle"];
        if (!allowed.Contains(dimension, StringComparer.OrdinalIgnoreCase))
        {
            return BadRequestProblem($"Unknown library dimension '{dimension}'.");
        }
        return Ok(await query.GetAvailableValuesAsync(dimension, cancellationToken));
    }

    [HttpGet("/api/v1/library/folders")]
    public async Task<ActionResult<IReadOnlyList<FolderNodeDto>>> Folders(
        [FromServices] IRemoteLibraryQueryService query,
        CancellationToken cancellationToken)
    {
        // Takes no input, so there is nothing to validate and no cache check.
        return Ok(await query.GetFolderTreeAsync(cancellationToken));
    }

    [HttpGet("/api/v1/library/folders/tracks")]
    public async Task<ActionResult<IReadOnlyList<BrowseTrackDto>>> FolderTracks(
        [FromQuery] string folderKey,
        [FromServices] IRemoteLibraryQueryService query,
        CancellationToken cancellationToken)
    {
        // folderKey must match the fixed shape checked by ValidFolderKey; a missing key fails that
        // check and gives 400.
        if (!ValidFolderKey(folderKey))
        {
            return BadRequestProblem("folderKey is invalid.");
        }
        var tracks = await query.GetTracksByFolderAsync(folderKey, cancellationToken);
        // A null result means the folder is unknown (404), while an empty list is a known folder
        // with no tracks (200).
        return tracks is null ? NotFoundProblem("Folder not found.") : Ok(tracks);
    }

    [HttpPost("/api/v1/library/folders/{libraryFolderId}/exclusions")]
    public async Task<IActionResult> ExcludeFolder(
        int libraryFolderId,
        [FromBody] FolderExclusionDto body,
        [FromServices] IRemoteLibraryQueryService query,
        CancellationToken cancellationToken)
    {
        // All three conditions share one message. The id must be at least 1, and the body must be
        // present with a well-formed key before the service is asked.
        if (libraryFolderId < 1 || body is null || !ValidFolderKey(body.FolderKey))
        {
            return BadRequestProblem("A valid library folder id and folder key are required.");
        }
        var found = await query.ExcludeFolderAsync(libraryFolderId, body.FolderKey, cancellationToken);
        // The service reports whether the folder was found; 204 carries no body on success.
        return found ? NoContent() : NotFoundProblem("Folder not found.");
    }

    /// <summary>
    /// The DELETE mirror of ExcludeFolder, with identical validation. It also reads its folder key
    /// from the request body.
    /// </summary>
    [HttpDelete("/api/v1/library/folders/{libraryFolderId}/exclusions")]
    public async Task<IActionResult> IncludeFolder(
        int libraryFolderId,
        [FromBody] FolderExclusionDto body,
        [FromServices] IRemoteLibraryQueryService query,
        CancellationToken cancellationToken)
    {
        if (libraryFolderId < 1 || body is null || !ValidFolderKey(body.FolderKey))
        {
            return BadRequestProblem("A valid library folder id and folder key are required.");
        }
        var found = await query.IncludeFolderAsync(libraryFolderId, body.FolderKey, cancellationToken);
        return found ? NoContent() : NotFoundProblem("Folder not found.");
    }

    [HttpGet("/api/v1/library/genres/{value}/tracks")]
    public async Task<ActionResult<IReadOnlyList<BrowseTrackDto>>> GenreTracks(
        string value,
        [FromServices] IRemoteLibraryQueryService query,
        CancellationToken cancellationToken)
    {
        // The route parameter is reassigned with its decoded form, so the check and the query both
        // see the unescaped value.
        value = DecodeSegment(value);
        return ValidValue(value)
            ? Ok(await query.GetTracksByGenreAsync(value, cancellationToken))
            : BadRequestProblem("Genre is invalid.");
    }

    [HttpGet("/api/v1/library/moods/{value}/tracks")]
    public async Task<ActionResult<IReadOnlyList<BrowseTrackDto>>> MoodTracks(
        string value,
        [FromServices] IRemoteLibraryQueryService query,
        CancellationToken cancellationToken)
    {
        // Same decode-then-validate sequence as GenreTracks, with a mood-specific message.
        value = DecodeSegment(value);
        return ValidValue(value)
            ? Ok(await query.GetTracksByMoodAsync(value, cancellationToken))
            : BadRequestProblem("Mood is invalid.");
    }

    [HttpGet("/api/v1/tracks/{id}/similar")]
    public async Task<ActionResult<IReadOnlyList<SimilarTrackDto>>> SimilarTracks(
        int id,
        [FromServices] IRemoteLibraryQueryService query,
        CancellationToken cancellationToken)
    {
        // Only the sign of the id is checked here; a positive id with no track is left to the
        // query service.
        return id > 0
            ? Ok(await query.GetSimilarTracksAsync(id, cancellationToken))
            : BadRequestProblem("Track id must be positive.");
    }

    /// <summary>
    /// The artist is resolved to a single track id, whose artwork is served through ArtworkResult.
    /// An artist thumbnail therefore shares that track's content-based tag.
    /// </summary>
    [HttpGet("/api/v1/artists/{name}/thumbnail")]
    public async Task<IActionResult> ArtistThumbnail(
        string name,
        [FromServices] IRemoteLibraryQueryService query,
        [FromServices] IRemoteArtworkProvider artwork,
        CancellationToken cancellationToken)
    {
        var value = DecodeSegment(name);
        if (!ValidValue(value))
        {
            return BadRequestProblem("Artist name is invalid.");
        }
        var trackId = await query.GetArtistThumbnailTrackIdAsync(value, cancellationToken);
        if (trackId is null)
        {
            return NotFoundProblem("Artist artwork not found.");
        }
        var artworkItem = await artwork.GetTrackArtworkAsync(trackId.Value, cancellationToken);
        return ArtworkResult(artworkItem);
    }

    [HttpGet("/api/v1/albums/{id}/thumbnail")]
    public async Task<IActionResult> AlbumThumbnail(
        string id,
        [FromServices] IRemoteArtworkProvider artwork,
        CancellationToken cancellationToken)
    {
        // Decoding only validates the id; the still-encoded id string is what the artwork provider
        // receives.
        if (!AlbumIdCodec.TryDecode(id, out _, out _))
        {
            return BadRequestProblem("Album id is invalid.");
        }
        var artworkItem = await artwork.GetAlbumArtworkAsync(id, cancellationToken);
        return ArtworkResult(artworkItem);
    }

    [HttpGet("/api/v1/albums")]
    public async Task<ActionResult<PagedResult<AlbumDto>>> Albums(
        [FromServices] IRemoteLibraryQueryService query,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromQuery] int? page,
        [FromQuery] int? pageSize,
        CancellationToken cancellationToken)
    {
        // NormalizePaging comes from the base class; the normalized values are echoed back in the
        // paged result.
        var (normalizedPage, normalizedSize) = NormalizePaging(page, pageSize);
        // The probe's count is discarded, and the album count from the query service is used
        // instead. The tag then changes when the number of albums changes, even if the track count
        // stays the same.
        var (maxUpdated, _) = await LibraryVersionProbe.ProbeAsync(factory, cancellationToken);
        var total = await query.GetAlbumCountAsync(cancellationToken);
        if (HttpCache.TryNotModified(HttpContext, HttpCache.WeakListTag(maxUpdated, total), maxUpdated) is not null)
        {
            return StatusCode(StatusCodes.Status304NotModified);
        }
        var items = await query.GetAlbumsPageAsync(normalizedPage, normalizedSize, cancellationToken);
        // The total counted before the cache check is reused for the page, so no second count
        // query runs.
        return Ok(new PagedResult<AlbumDto>(items, normalizedPage, normalizedSize, total));
    }

    [HttpGet("/api/v1/artists")]
    public async Task<ActionResult<PagedResult<ArtistDto>>> Artists(
        [FromServices] IRemoteLibraryQueryService query,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromQuery] int? page,
        [FromQuery] int? pageSize,
        CancellationToken cancellationToken)
    {
        var (normalizedPage, normalizedSize) = NormalizePaging(page, pageSize);
        // Same flow as Albums, with the artist count standing in for the probe's count in the tag.
        var (maxUpdated, _) = await LibraryVersionProbe.ProbeAsync(factory, cancellationToken);
        var total = await query.GetArtistCountAsync(cancellationToken);
        if (HttpCache.TryNotModified(HttpContext, HttpCache.WeakListTag(maxUpdated, total), maxUpdated) is not null)
        {
            return StatusCode(StatusCodes.Status304NotModified);
        }
        var items = await query.GetArtistsPageAsync(normalizedPage, normalizedSize, cancellationToken);
        return Ok(new PagedResult<ArtistDto>(items, normalizedPage, normalizedSize, total));
    }

    [HttpGet("/api/v1/tracks/{id}/artwork")]
    public async Task<IActionResult> TrackArtwork(
        int id,
        [FromServices] IRemoteArtworkProvider artwork,
        CancellationToken cancellationToken)
    {
        // The content tag is hashed from the image bytes, so even a 304 needs the artwork loaded.
        // It saves transfer to the client, not work on the server.
        var item = await artwork.GetTrackArtworkAsync(id, cancellationToken);
        if (item is null)
        {
            return NotFoundProblem("Artwork not found.");
        }
        return HttpCache.TryNotModified(HttpContext, HttpCache.StrongContentTag(item.Bytes)) is not null
            ? StatusCode(StatusCodes.Status304NotModified)
            : File(item.Bytes, item.ContentType);
    }

    [HttpGet("/api/v1/albums/{id}/artwork")]
    public async Task<IActionResult> AlbumArtwork(
        string id,
        [FromServices] IRemoteArtworkProvider artwork,
        CancellationToken cancellationToken)
    {
        // The raw route id is passed to the provider without the AlbumIdCodec check used by
        // AlbumThumbnail; an unknown id simply yields 404.
        var item = await artwork.GetAlbumArtworkAsync(id, cancellationToken);
        if (item is null)
        {
            return NotFoundProblem("Artwork not found.");
        }
        return HttpCache.TryNotModified(HttpContext, HttpCache.StrongContentTag(item.Bytes)) is not null
            ? StatusCode(StatusCodes.Status304NotModified)
            : File(item.Bytes, item.ContentType);
    }

    [HttpGet("/api/v1/tracks/{id}/stream-info")]
    public async Task<ActionResult<StreamInfoDto>> StreamInfo(
        int id,
        [FromServices] IRemoteMediaFileLocator locator,
        [FromServices] ITranscodingService transcoding,
        CancellationToken cancellationToken)
    {
        // Locating the media comes first, so a track without a playable file gets 404 even before
        // any variant list is built.
        var media = await locator.LocateAsync(id, cancellationToken);
        if (media is null)
        {
            return NotFoundProblem("Track media not available.");
        }
        // The original variant takes the located file's own content type, null for the third
        // value, and true for the last flag, which all four AAC variants set to false.
        var original = new StreamVariantDto("original", media.ContentType, null, true);
        // The variant list is fixed and returned whether or not transcoding can serve it; clients
        // read the flag below to know if these are usable.
        var variants = new[]
        {
            new StreamVariantDto("low", "audio/aac", 24, false),
            new StreamVariantDto("normal", "audio/aac", 96, false),
            new StreamVariantDto("high", "audio/aac", 160, false),
            new StreamVariantDto("veryhigh", "audio/aac", 320, false)
        };
        // The boolean combines availability with support for this particular file, matching the
        // two checks Stream performs before transcoding.
        return Ok(new StreamInfoDto(
            id,
            original,
            transcoding.IsAvailable && transcoding.SupportsInput(media.PhysicalPath),
            transcoding.MaxConcurrentStreams,
            variants));
    }

    [HttpGet("/api/v1/tracks/{id}/stream")]
    public async Task<IActionResult> Stream(
        int id,
        [FromQuery] string? quality,
        [FromQuery] string? startSeconds,
        [FromServices] IRemoteMediaFileLocator locator,
        [FromServices] ITranscodingService transcoding,
        [FromServices] RemoteServerMetrics metrics,
        [FromServices] ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        // Checks run in this order: media lookup, quality, offset, then the offset-with-original
        // rule. An unknown track with a bad quality therefore reports 404, not 400.
        var media = await locator.LocateAsync(id, cancellationToken);
        if (media is null)
        {
            return NotFoundProblem("Track media not available.");
        }
        if (!TryParseQuality(quality, out var streamQuality))
        {
            return BadRequestProblem("quality must be low, normal, high, veryhigh, or original.");
        }
        if (!TryParseOffset(startSeconds, out var offset))
        {
            return BadRequestProblem("startSeconds must be a finite number between 0 and 86400.");
        }
        // A null or zero offset passes, so startSeconds=0 is accepted with the original quality
        // and only positive offsets are rejected.
        if (streamQuality == StreamingQuality.Original && offset is > 0)
        {
            return BadRequestProblem("startSeconds is supported only for transcoded streams.");
        }
        // Registered only after input validation, so the earlier 400 and 404 responses are not
        // recorded. The later 415, 429 and 503 problems are. When the response carries no
        // Content-Length, 0 bytes are recorded.
        HttpContext.Response.OnCompleted(() =>
        {
            var streamed = HttpContext.Response.ContentLength ?? 0;
            metrics.StreamBytes(streamed);
            RemoteServerLog.StreamServed(loggerFactory.CreateLogger("PelvaZo.Remote.Stream"), id, streamed, HttpContext.Response.StatusCode);
            return Task.CompletedTask;
        });
        if (streamQuality == StreamingQuality.Original)
        {
            // Range processing lets clients seek within the original file with HTTP ranges; no
            // entity tag is sent, only Last-Modified.
            return PhysicalFile(media.PhysicalPath, media.ContentType, fileDownloadName: null, lastModified: media.LastModified, entityTag: null, enableRangeProcessing: true);
        }
        // Format support is checked before availability, so an unsupported source yields 415 even
        // on a server without FFmpeg.
        if (!transcoding.SupportsInput(media.PhysicalPath))
        {
            return Problem("The source audio format is not supported for AAC transcoding.", title: "Unsupported media", statusCode: 415, type: "unsupported-media");
        }
        if (!transcoding.IsAvailable)
        {
            return Problem("FFmpeg is not installed or configured on this server.", title: "Transcoding unavailable", statusCode: 503, type: "transcoding-unavailable");
        }
        try
        {
            var stream = await transcoding.TranscodeAsync(new TranscodingRequest(media.PhysicalPath, streamQuality, offset), HttpContext.RequestAborted);
            // The transcoded output is a live stream with no fixed length, so range requests are
            // disabled and seeking goes through startSeconds instead.
            return File(stream, "audio/aac", enableRangeProcessing: false);
        }
        catch (TranscodingException failure) when (failure.Failure == TranscodingFailure.UnsupportedInput)
        {
            // The filtered catches must stay ahead of the unfiltered one below, or every failure
            // would fall into the 503 branch.
            return Problem(failure.Message, title: "Unsupported media", statusCode: 415, type: "unsupported-media");
        }
        catch (TranscodingException failure) when (failure.Failure == TranscodingFailure.CapacityExhausted)
        {
            return Problem(failure.Message, title: "Transcoding capacity exhausted", statusCode: 429, type: "transcoding-capacity");
        }
        catch (TranscodingException failure)
        {
            // Any other transcoding failure kind maps to 503 with the exception's own message.
            return Problem(failure.Message, title: "Transcoding unavailable", statusCode: 503, type: "transcoding-unavailable");
        }
    }

    /// <summary>
    /// A missing value means original; input is trimmed and lowercased first, so " High " parses as
    /// High. Anything else maps to the -1 sentinel, which makes the method return false. This
    /// relies on StreamingQuality having no member with that value.
    /// </summary>
    private static bool TryParseQuality(string? value, out StreamingQuality quality)
    {
        quality = (value ?? "original").Trim().ToLowerInvariant() switch
        {
            "original" => StreamingQuality.Original,
            "low" => StreamingQuality.Low,
            "normal" => StreamingQuality.Normal,
            "high" => StreamingQuality.High,
            "veryhigh" => StreamingQuality.VeryHigh,
            _ => (StreamingQuality)(-1)
        };
        return quality != (StreamingQuality)(-1);
    }

    /// <summary>
    /// Blank or missing input succeeds with a null offset, meaning start from the beginning.
    /// Parsing uses the invariant culture, so "12.5" is accepted and "12,5" is rejected.
    /// </summary>
    private static bool TryParseOffset(string? value, out double? offset)
    {
        offset = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }
        // NaN and infinities can parse, which is why IsFinite is checked separately. The range is
        // inclusive: 0 and 86400 pass, while -1 and 86400.5 fail.
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            || !double.IsFinite(parsed)
            || parsed is < 0 or > 86400)
        {
            return false;
        }
        offset = parsed;
        return true;
    }

    [HttpPatch("/api/v1/tracks/{id}")]
    public async Task<IActionResult> PatchTrack(
        int id,
        [FromBody] TrackPatchDto patch,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromServices] IFavoritesPlaylistService favorites,
        [FromServices] IFavoritesLibraryChangeNotifier changes,
        [FromServices] ILogger<LibraryController> logger,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        // The rating range is checked before the database is opened, so an invalid body never
        // costs a query.
        if (patch is null)
        {
            return BadRequestProblem("Request body required.");
        }
        // A null UserRating means leave the rating unchanged and passes this check.
        if (patch.UserRating is < 0 or > 5)
        {
            return BadRequestProblem("UserRating must be between 0 and 5.");
        }
        var favoriteChanged = false;
        await using (var db = await factory.CreateDbContextAsync(cancellationToken))
        {
            var track = await db.Tracks.FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
            if (track is null)
            {
                return NotFoundProblem("Track not found.");
            }
            if (patch.UserRating.HasValue)
            {
                // A rating of 0 clears the stored rating to null, and 1 through 5 are stored as
                // given.
                track.UserRating = patch.UserRating == 0 ? null : patch.UserRating;
                track.UpdatedAt = DateTime.UtcNow;
            }
            // Only a real change counts: sending the current favourite value leaves UpdatedAt
            // alone and triggers no notification or playlist sync.
            if (patch.IsFavorite is bool favorite && favorite != track.IsFavorite)
            {
                track.IsFavorite = favorite;
                track.UpdatedAt = DateTime.UtcNow;
                favoriteChanged = true;
            }
            // Saved even when the patch changed nothing; the notifications below run only after
            // this commit and after the context is disposed.
            await db.SaveChangesAsync(cancellationToken);
        }
        if (favoriteChanged)
        {
            changes.Publish(FavoritesLibraryChangeKind.MetadataChanged, [id]);
            try
            {
                // A sync failure is logged but not returned, because the favourite is already
                // committed; the client still receives 204.
                await favorites.SyncFavoritesPlaylistAsync(cancellationToken);
            }
            catch (Exception failure)
            {
                logger.LogWarning(failure, "Favorite committed but refresh failed for track {TrackId}", id);
            }
        }
        // Published for every successful patch, including one that changed no field.
        bus.Publish(new TrackUpdatedEvent(id));
        return NoContent();
    }

    /// <summary>
    /// Validation runs in stages. Body checks come first, then the track and playlist lookups. Then
    /// the play row is written and, for a finishing event, the track's counters are updated in the
    /// same save.
    /// </summary>
    [HttpPost("/api/v1/tracks/{id}/plays")]
    public async Task<IActionResult> RecordPlay(
        int id,
        [FromBody] PlayEventDto playEvent,
        [FromServices] IDbContextFactory<PelvaZoDbContext> factory,
        [FromServices] IDomainEventBus bus,
        CancellationToken cancellationToken)
    {
        if (playEvent is null)
        {
            return BadRequestProblem("Request body required.");
        }
        // A null PlayDurationMs passes and later adds nothing to the track's total.
        if (playEvent.PlayDurationMs is < 0 or > RemoteRequestLimits.MaxPlayDurationMs)
        {
            return BadRequestProblem("PlayDurationMs must be between 0 and 86400000.");
        }
        if (playEvent.WasCompleted && playEvent.WasSkipped)
        {
            return BadRequestProblem("A play event cannot be both completed and skipped.");
        }
        // ToUniversalTime treats an Unspecified kind as local time, so a client should send a UTC
        // or offset-bearing value.
        if (playEvent.PlayedAtUtc is { } submittedPlayedAt)
        {
            var utcPlayedAt = submittedPlayedAt.ToUniversalTime();
            // The accepted window runs from the Unix epoch to five minutes past the server's
            // current UTC time.
            if (utcPlayedAt < DateTime.UnixEpoch || utcPlayedAt > DateTime.UtcNow.AddMinutes(5))
            {
                return BadRequestProblem("PlayedAtUtc is outside the accepted range.");
            }
        }

        // A using declaration, so this context lives until the method returns, across both the
        // lookup and the save.
        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        var track = await db.Tracks.FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (track is null)
        {
            return NotFoundProblem("Track not found.");
        }
        // A missing PlaylistId is allowed; 0 or a negative value is rejected outright, and a
        // positive one must exist.
        if (playEvent.PlaylistId is < 1 || (playEvent.PlaylistId is { } playlistId && !await db.Playlists.AsNoTracking().AnyAsync(playlist => playlist.Id == playlistId, cancellationToken)))
        {
            return BadRequestProblem("PlaylistId must identify an existing playlist.");
        }
        // Uses the same UTC conversion as the range check, so the stored time matches the
        // validated one.
        var playedAt = playEvent.PlayedAtUtc?.ToUniversalTime() ?? DateTime.UtcNow;
        // Only a final event looks for an earlier row with the same track and played-at; non-final
        // events always insert. For example, a progress event at start time T followed by a final
        // event at T updates one row rather than leaving two.
        PlayHistory? existing = playEvent.IsFinal == true
            ? await db.PlayHistories
                .Where(item => item.TrackId == id && item.PlayedAt == playedAt)
                .OrderByDescending(item => item.Id)
                .FirstOrDefaultAsync(cancellationToken)
            : null;
        var history = existing ?? new PlayHistory { TrackId = id, PlaylistId = playEvent.PlaylistId, PlayedAt = playedAt };
        if (existing is null)
        {
            db.PlayHistories.Add(history);
        }
        // Assigned again here because the existing-row path skipped the initializer above.
        history.PlaylistId = playEvent.PlaylistId;
        history.PlayDurationMs = playEvent.PlayDurationMs;
        history.WasCompleted = playEvent.WasCompleted;
        history.WasSkipped = playEvent.WasSkipped;
        var metadataChanged = false;
        // The track and played-at time identify the listening, so a final event retried after
        // its row was counted (the track's last play is this start) updates the row again but
        // counts nothing twice.
        var alreadyCounted = existing is not null && track.LastPlayedAt == playedAt;
        // IsFinal decides when it is sent. Without it, only completed-and-not-skipped counts:
        // IsFinal=true with WasSkipped=true counts and raises SkipCount, IsFinal=false never
        // counts, and IsFinal null with WasCompleted=true counts.
        if (!alreadyCounted && (playEvent.IsFinal ?? (playEvent.WasCompleted && !playEvent.WasSkipped)))
        {
            track.PlayCount += 1;
            track.LastPlayedAt = playedAt;
            // A null duration adds 0 to the running total.
            track.TotalPlayDurationMs += playEvent.PlayDurationMs ?? 0;
            if (playEvent.WasSkipped)
            {
                track.SkipCount += 1;
            }
            if (playEvent.WasCompleted)
            {
                track.CompletedCount += 1;
            }
            track.UpdatedAt = DateTime.UtcNow;
            metadataChanged = true;
        }
        // The history row and the counter changes are committed together in one save.
        await db.SaveChangesAsync(cancellationToken);
        if (metadataChanged)
        {
            // A progress-only event publishes nothing, since the track's stored data did not
            // change.
            bus.Publish(new TrackUpdatedEvent(id));
        }
        return NoContent();
    }

    /// <summary>
    /// Shared by the thumbnail actions: a null artwork gives 404, and otherwise the strong tag
    /// hashed from the bytes decides between 304 and the file.
    /// </summary>
    private IActionResult ArtworkResult(Abstractions.RemoteArtwork? artwork)
    {
        if (artwork is null)
        {
            return NotFoundProblem("Artwork not found.");
        }
        return HttpCache.TryNotModified(HttpContext, HttpCache.StrongContentTag(artwork.Bytes)) is not null
            ? StatusCode(StatusCodes.Status304NotModified)
            : File(artwork.Bytes, artwork.ContentType);
    }

    /// <summary>
    /// Values are decoded only here. Length and blank checks apply to the decoded value; model
    /// binding hands a blank segment over as null, which decodes to an empty (invalid) value.
    /// </summary>
    private static string DecodeSegment(string? value) => Uri.UnescapeDataString(value ?? string.Empty);

    /// <summary>
    /// Rejects empty and whitespace-only values and caps length at 256, the same cap used for the
    /// query-string text parameters.
    /// </summary>
    private static bool ValidValue(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 256;

    /// <summary>
    /// Accepts exactly 43 characters drawn from ASCII letters, digits, '-' and '_'. For example,
    /// "abc" fails on length and a 43-character key containing '+' fails on its characters.
    /// </summary>
    private static bool ValidFolderKey(string? value) =>
        value is { Length: 43 } && value.All(static character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
}
