/*
 * Holds one similar-track result as an immutable record of title, artist name, integer track id
 * and similarity score, with a constructor and Deconstruct in the same order.
 */
namespace PelvaZo.Remote.Contracts;

public sealed record SimilarTrackDto
{
    public string TrackTitle { get; init; }
    public string ArtistName { get; init; }
    public int TrackId { get; init; }
    public double Similarity { get; init; }

    /// <summary>
    /// Similarity is stored exactly as passed; no range is enforced here.
    /// </summary>
    public SimilarTrackDto(string TrackTitle, string ArtistName, int TrackId, double Similarity)
    {
        this.TrackTitle = TrackTitle;
        this.ArtistName = ArtistName;
        this.TrackId = TrackId;
        this.Similarity = Similarity;
    }

    public void Deconstruct(out string TrackTitle, out string ArtistName, out int TrackId, out double Similarity)
    {
        TrackTitle = this.TrackTitle;
        ArtistName = this.ArtistName;
        TrackId = this.TrackId;
        Similarity = this.Similarity;
    }
}
