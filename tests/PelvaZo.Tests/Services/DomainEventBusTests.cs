/*
 * Checks that a subscriber joining InMemoryDomainEventBus after two playlist changes were
 * published first hears the newest one, "renamed", and not "created", since TrySetResult keeps
 * only the first event delivered.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PelvaZo.Services.Events;

namespace PelvaZo.Tests.Services;

public class DomainEventBusTests
{
    [Fact]
    public async Task A_late_subscriber_hears_the_newest_event_of_its_type()
    {
        IDomainEventBus bus = new InMemoryDomainEventBus(NullLogger<InMemoryDomainEventBus>.Instance);
        bus.Publish(new PlaylistChangedEvent(1, "created"));
        bus.Publish(new PlaylistChangedEvent(1, "renamed"));

        var heard = new TaskCompletionSource<PlaylistChangedEvent>();
        using var subscription = bus.Subscribe<PlaylistChangedEvent>((e, _) => { heard.TrySetResult(e); return Task.CompletedTask; });

        Assert.Equal(new PlaylistChangedEvent(1, "renamed"), await heard.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
