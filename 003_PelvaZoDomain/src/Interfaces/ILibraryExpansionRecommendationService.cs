namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Equality compares TrackIds by list reference, not contents, so two changes holding the same ids
/// in separate lists are unequal.
/// </summary>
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

public readonly record struct LibraryExpansionRecommendationGenerationStartResult(
    LibraryExpansionRecommendationGenerationStartStatus Status,
    int? ActivePlaylistId);

public readonly record struct LibraryExpansionRecommendationGenerationCompleted(
    int PlaylistId,
    int GeneratedCount,
    bool Succeeded,
    string? ErrorMessage = null);
