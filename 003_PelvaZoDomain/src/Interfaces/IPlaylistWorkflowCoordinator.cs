/*
 * Immutable value records for playlist generation: start status, the completion summary with
 * optional messages, and progress updates.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public readonly record struct PlaylistGenerationStartResult(
    PlaylistGenerationStartStatus Status,
    int? ActivePlaylistId);

public readonly record struct PlaylistGenerationCompleted(
    int PlaylistId,
    string PlaylistName,
    int TrackCount,
    bool Succeeded,
    string? ErrorMessage = null,
    string? OutcomeMessage = null);

public readonly record struct PlaylistGenerationProgress(
    string Message,
    int? Current = null,
    int? Total = null,
    bool IsNoMatch = false,
    bool IsUnderfilled = false)
{
    /// <summary>
    /// True only when both counts exist and Total is positive, so Current 3 with Total 0 is
    /// indeterminate.
    /// </summary>
    public bool IsDeterminate => Current.HasValue && Total.HasValue && Total.Value > 0;
}
