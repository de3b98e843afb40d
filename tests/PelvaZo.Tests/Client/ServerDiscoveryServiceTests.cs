/*
 * Checks how ServerDiscoveryService merges probe results under a fake clock. Announcements whose
 * instance IDs differ only in case collapse to the most recently seen one, an announcement already
 * past its expiry is dropped, and the rest come back sorted by display name.
 */
using Microsoft.Extensions.Time.Testing;
using PelvaZo.Remote.Client;

namespace PelvaZo.Tests.Client;

public class ServerDiscoveryServiceTests
{
    /// <summary>
    /// Probe that reports its fixed servers at once and ignores the duration and the token.
    /// </summary>
    private sealed class Announcements(params DiscoveredServer[] servers) : IServerDiscoveryProbe
    {
        public Task ProbeAsync(TimeSpan duration, Action<DiscoveredServer> onServer, CancellationToken cancellationToken)
        {
            foreach (var server in servers) onServer(server);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Keeps_the_latest_announcement_per_instance_drops_expired_ones_and_sorts_by_name()
    {
        var time = new FakeTimeProvider();
        var now = time.GetUtcNow();
        // Expiry lies ttl seconds after the time the server was seen; Garage, seen 60 s ago with a
        // 30 s TTL, expired 30 s ago.
        DiscoveredServer Server(string id, string name, int port, int seenAgo, int ttl)
            => new(id, name, new Uri($"https://10.0.0.2:{port}"), 1, now.AddSeconds(-seenAgo), now.AddSeconds(ttl - seenAgo));
        var probe = new Announcements(
            Server("kitchen", "Kitchen", 1, 10, 120),
            Server("KITCHEN", "Kitchen", 2, 5, 120),
            Server("attic", "Attic", 3, 0, 120),
            Server("garage", "Garage", 4, 60, 30));

        // A zero duration is enough, since this probe reports every server before it returns.
        var found = await new ServerDiscoveryService(probe, time).DiscoverAsync(TimeSpan.Zero);

        Assert.Equal(["Attic", "Kitchen"], found.Select(server => server.DisplayName));
        // Port 2 marks the KITCHEN announcement seen 5 s ago, which is newer than the kitchen one
        // seen 10 s ago.
        Assert.Equal(2, found[1].Endpoint.Port);
    }
}
