/*
 * Declares the contract for generating, listing and reviewing library expansion recommendations
 * for a playlist id. It also declares plain data records for favorites changes, file organization
 * previews, progress and presets, and for the start and completion results of a recommendation
 * generation run.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public sealed record FavoritesLibraryChange(
    FavoritesLibraryChangeKind Kind,
    IReadOnlyList<int> TrackIds);

public record FileOrganizationPreview(
    int TrackId,
    string CurrentPath,
    string ProposedPath,
    string Conflict);

public record FileOrganizationProgress(
    int Current,
    int Total,
    string CurrentFile);

public record FileOrganizationPreset(
    string Name,
    string Template);

/// <summary>
/// ActivePlaylistId is nullable, so a start result can carry a status without naming any playlist.
/// </summary>
public readonly record struct LibraryExpansionRecommendationGenerationStartResult(
    LibraryExpansionRecommendationGenerationStartStatus Status,
    int? ActivePlaylistId);

/// <summary>
/// ErrorMessage defaults to null, so callers can leave it out when reporting a run.
/// </summary>
public readonly record struct LibraryExpansionRecommendationGenerationCompleted(
    int PlaylistId,
    int GeneratedCount,
    bool Succeeded,
    string? ErrorMessage = null);

public interface ILibraryExpansionRecommendationService
{
    /// <summary>
    /// Progress reporting is optional and defaults to null.
    /// </summary>
    Task<IReadOnlyList<LibraryExpansionRecommendation>> GenerateRecommendationsAsync(
        int playlistId,
        IProgress<AiBackgroundTaskProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LibraryExpansionRecommendation>> GetPendingRecommendationsAsync(
        int playlistId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The limit defaults to 12 when the caller leaves it out.
    /// </summary>
    Task<IReadOnlyList<LibraryExpansionRecommendation>> GetRecentRecommendationsAsync(
        int playlistId,
        int limit = 12,
        CancellationToken cancellationToken = default);

    Task<bool> ReviewRecommendationAsync(
        int recommendationId,
        bool save,
        CancellationToken cancellationToken = default);
}
