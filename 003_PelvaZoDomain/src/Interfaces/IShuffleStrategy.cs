namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Abstracts the concept of computing a shuffled play order from a list of track IDs.
/// Enables substitution placeholders and test doubles without coupling call sites to
/// a concrete implementation class.
/// </summary>
public interface IShuffleStrategy
{
    /// <summary>
    /// Returns a new order of the same ids; callers should not assume the input list is changed in
    /// place.
    /// </summary>
    IReadOnlyList<int> ComputeShuffleOrder(IReadOnlyList<int> trackIds);
}
