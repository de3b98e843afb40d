using System.Security.Cryptography;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Services.Playback;

/// <summary>
/// Fisher-Yates shuffle drawing from the operating system's cryptographic random source, so every
/// order is equally likely and no seed can repeat a sequence.
/// </summary>
public sealed class CryptoShuffleStrategy : IShuffleStrategy
{
    public IReadOnlyList<int> ComputeShuffleOrder(IReadOnlyList<int> trackIds)
    {
        var order = trackIds.ToArray();
        for (var i = order.Length - 1; i > 0; i--)
        {
            var j = RandomNumberGenerator.GetInt32(i + 1);
            (order[i], order[j]) = (order[j], order[i]);
        }
        return order;
    }
}
