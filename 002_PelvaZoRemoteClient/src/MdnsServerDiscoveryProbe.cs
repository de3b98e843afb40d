/*
 * Browses the local network over mDNS for the _pelvazo-remote._tcp service for a set duration and
 * turns each instance announcement into a DiscoveredServer passed to the caller's callback. The
 * event handler matches the SRV record to the instance, takes the host from a matching address
 * record, reads tls and version from TXT key=value strings, and derives the expiry from the
 * smallest TTL among the instance's records. Announcements without a matching SRV record, or that
 * throw while being parsed, are dropped silently. The listener is started, queried once, kept open
 * for the duration, and then unhooked and stopped.
 */
using Makaretu.Dns;

namespace PelvaZo.Remote.Client;

internal sealed class MdnsServerDiscoveryProbe(TimeProvider timeProvider) : IServerDiscoveryProbe
{
    private const string ServiceType = "_pelvazo-remote._tcp";

    /// <summary>
    /// A non-positive duration skips the wait and returns after one cancellation check, so replies
    /// can only arrive in the moment between starting and stopping the listener.
    /// </summary>
    public async Task ProbeAsync(TimeSpan duration, Action<DiscoveredServer> onServer, CancellationToken cancellationToken)
    {
        using var multicast = new MulticastService();
        using var discovery = new ServiceDiscovery(multicast);
        EventHandler<ServiceInstanceDiscoveryEventArgs> onDiscovered = (_, args) =>
        {
            try
            {
                // Answers and additional records are merged because the SRV, TXT and address
                // records for one instance may arrive in either section.
                var records = args.Message.Answers.Concat(args.Message.AdditionalRecords).ToArray();
                var instance = args.ServiceInstanceName.ToString().TrimEnd('.');
                // Names are compared without the trailing root dot and ignoring case, so
                // "Kitchen._pelvazo-remote._tcp.local." matches the trimmed instance name.
                var srv = records.OfType<SRVRecord>().FirstOrDefault(record =>
                    string.Equals(record.Name.ToString().TrimEnd('.'), instance, StringComparison.OrdinalIgnoreCase));
                if (srv is null)
                {
                    return;
                }

                var target = srv.Target.ToString().TrimEnd('.');
                // OrderByDescending on the IPv4 test puts IPv4 addresses before IPv6 ones; if no
                // address record names the SRV target, the target host name itself becomes the URI
                // host.
                var host = records.OfType<AddressRecord>()
                    .Where(record => string.Equals(record.Name.ToString().TrimEnd('.'), target, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(record => record.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(record => record.Address)
                    .FirstOrDefault()
                    ?.ToString() ?? target;

                // Each TXT string is split at its first '=' only, so "k=a=b" gives the value
                // "a=b"; strings without '=' are skipped, and a repeated key makes ToDictionary
                // throw, which drops the whole announcement.
                var attributes = records.OfType<TXTRecord>()
                    .Where(record => string.Equals(record.Name.ToString().TrimEnd('.'), instance, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(record => record.Strings)
                    .Select(value => value.Split('=', 2))
                    .Where(parts => parts.Length == 2)
                    .ToDictionary(parts => parts[0], parts => parts[1], StringComparer.OrdinalIgnoreCase);
                // HTTPS is the default: only tls=None in any case selects http, and a missing tls
                // key still gives https.
                var scheme = string.Equals(attributes.GetValueOrDefault("tls"), "None", StringComparison.OrdinalIgnoreCase)
                    ? "http"
                    : "https";
                var endpoint = new UriBuilder(scheme, host, srv.Port).Uri;
                // A missing or non-numeric version is recorded as API major 0.
                var apiMajor = int.TryParse(attributes.GetValueOrDefault("version"), out var version) ? version : 0;
                // Uses the shortest TTL of the instance's own records; for example, SRV at 120 s
                // and TXT at 4500 s gives 120 s. If no record carries the instance name, 30
                // seconds is used.
                var ttl = records
                    .Where(record => string.Equals(record.Name.ToString().TrimEnd('.'), instance, StringComparison.OrdinalIgnoreCase))
                    .Select(record => record.TTL)
                    .DefaultIfEmpty(TimeSpan.FromSeconds(30))
                    .Min();
                var now = timeProvider.GetUtcNow();
                const string suffix = "._pelvazo-remote._tcp.local";
                // The service suffix is stripped for display, e.g.
                // "Kitchen._pelvazo-remote._tcp.local" shows as "Kitchen"; the label is shown
                // unescaped, so "PelvaZo\032on\032nas" shows as "PelvaZo on nas".
                var displayName = instance.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                    ? args.ServiceInstanceName.Labels[0]
                    : instance;

                onServer(new DiscoveredServer(instance, displayName, endpoint, apiMajor, now, now + ttl));
            }
            catch
            {
                // Ignore malformed third-party announcements.
            }
        };
        discovery.ServiceInstanceDiscovered += onDiscovered;

        try
        {
            multicast.Start();
            discovery.QueryServiceInstances(new DomainName(ServiceType));
            if (duration > TimeSpan.Zero)
            {
                // Cancellation during the wait throws OperationCanceledException out of ProbeAsync
                // only after the finally block has unhooked the handler.
                await Task.Delay(duration, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        finally
        {
            // Unhooking first means no announcement processed after the probe returns can reach
            // onServer.
            discovery.ServiceInstanceDiscovered -= onDiscovered;
            try
            {
                multicast.Stop();
            }
            catch
            {
                // The multicast adapter may have been stopped or disposed by the scanner lifecycle.
            }
        }
    }
}
