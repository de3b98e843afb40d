/*
 * Exposes the host's desktop player over HTTP to authorized callers: GET returns its current
 * snapshot, and POST runs one command and returns the resulting snapshot. Both actions look up the
 * optional host playback service on each request and answer 503 when none is registered. Commands
 * are validated before they run, and failures during execution become 400 or 409 problem
 * responses.
 */
using PelvaZo.Remote.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace PelvaZo.Remote.Server.Controllers;

/// <summary>Authoritative playback: reflect the host's player with the existing mobile contracts, execute typed commands.</summary>
[ApiController]
[Authorize]
public sealed class PlaybackController : RemoteApiControllerBase
{
    /// <summary>Authoritative snapshot of the host's desktop player.</summary>
    [HttpGet("/api/v1/playback")]
    public async Task<ActionResult<HostPlaybackSnapshotDto>> Get(
        [FromServices] IServiceProvider services, CancellationToken cancellationToken)
    {
        // GetService returns null instead of throwing, so a host without a player gets a 503
        // rather than a resolution failure.
        IHostPlayback? playback = services.GetService<IHostPlayback>();
        if (playback is null)
        {
            return Unavailable();
        }

        return Ok(await playback.GetSnapshotAsync(cancellationToken));
    }

    /// <summary>Execute exactly one admitted typed command through the host's playback seam.</summary>
    [HttpPost("/api/v1/playback/commands")]
    public async Task<ActionResult<HostPlaybackSnapshotDto>> Execute(
        [FromBody] HostPlaybackCommandDto body, [FromServices] IServiceProvider services, CancellationToken cancellationToken)
    {
        IHostPlayback? playback = services.GetService<IHostPlayback>();
        if (playback is null)
        {
            return Unavailable();
        }

        // Validation runs after the availability check, so with no player even a malformed command
        // gets 503 rather than 400.
        string? validationError = HostPlaybackCommandValidator.Validate(body);
        if (validationError is not null)
        {
            return BadRequestProblem(validationError);
        }

        // Only argument and invalid-operation exceptions are translated; any other exception
        // propagates out of the action.
        try
        {
            return Ok(await playback.ExecuteAsync(body, cancellationToken));
        }
        catch (ArgumentException exception)
        {
            return BadRequestProblem(exception.Message);
        }
        catch (InvalidOperationException exception)
        {
            return Conflict(new ProblemDetails { Title = exception.Message, Status = StatusCodes.Status409Conflict });
        }
    }

    private ObjectResult Unavailable() => StatusCode(
        StatusCodes.Status503ServiceUnavailable, new ProblemDetails
        {
            Title = "The library host has no desktop player available.",
            Status = StatusCodes.Status503ServiceUnavailable,
        });
}
