/*
 * Checks that the registered shuffle strategy returns a permutation of its input. Each of three
 * shuffles of 1 to 50 sorts back to the same ids, and the input list stays in order. At least one
 * shuffle differs from the input, and the first two differ from each other.
 */
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Tests.Services;

public class CryptoShuffleStrategyTests
{
    [Fact]
    public async Task A_shuffle_is_a_new_order_of_the_same_ids_and_leaves_the_input_alone()
    {
        await using var host = await ServicesHost.CreateAsync();
        var shuffle = host.Get<IShuffleStrategy>();
        var ids = Enumerable.Range(1, 50).ToList();

        var orders = Enumerable.Range(0, 3).Select(_ => shuffle.ComputeShuffleOrder(ids)).ToList();

        Assert.All(orders, order => Assert.Equal(ids, order.Order()));
        Assert.Equal(Enumerable.Range(1, 50), ids);
        Assert.Contains(orders, order => !order.SequenceEqual(ids));
        Assert.NotEqual(orders[0], orders[1]);
    }
}
