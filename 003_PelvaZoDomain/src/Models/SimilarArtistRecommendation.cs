using System.Linq;

namespace PelvaZo.Domain.Models;

/// <summary>
/// Result of an acoustic-centroid artist recommendation query (see
/// <c>ISimilarityService.GetArtistCentroidRecommendationsAsync</c>).
/// </summary>
/// <param name="ArtistName">The recommended artist's name.</param>
/// <param name="SampleTrackTitle">
/// A representative track from that artist to display alongside the recommendation —
/// the track worst-represented by what the user already has for that artist (see
/// <c>ISimilarityService.ResolveArtistReferenceProfileAsync</c> for the definition),
/// so a prolific artist's album opener can be recommended via a deeper cut that
/// wouldn't otherwise surface.
/// </param>
/// <param name="SampleTrackId">
/// Id of <paramref name="SampleTrackTitle"/>, used to fetch preview audio for the card.
/// </param>
/// <param name="AverageSimilarity">
/// Mean cosine similarity between the input track's acoustic vector and every one of
/// this artist's tracked tracks, in <c>[-1, 1]</c> (higher = more similar).
/// </param>
public record SimilarArtistRecommendation(string ArtistName, string SampleTrackTitle, int SampleTrackId, double AverageSimilarity);
