namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Mutable track state a paired device may change. Absent (null) fields mean
/// "leave unchanged"; <c>UserRating</c> 0 clears the rating.
/// </summary>
public sealed record TrackPatchDto(int? UserRating, bool? IsFavorite);
