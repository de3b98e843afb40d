using System.Net;
using Microsoft.Extensions.Options;

namespace PelvaZo.Remote.Server;

/// <summary>
/// Runs when the options are first resolved, so a bad port, bind or proxy list stops the start
/// with one message that names every problem.
/// </summary>
public sealed class RemoteServerOptionsValidator : IValidateOptions<RemoteServerOptions>
{
    public ValidateOptionsResult Validate(string? name, RemoteServerOptions options)
    {
        var failures = new List<string>();
        if (options.Port is < 1 or > 65535)
            failures.Add($"Port must be between 1 and 65535 (was {options.Port}).");
        if (options.TlsMode == RemoteServerTlsMode.UserCert && string.IsNullOrWhiteSpace(options.UserCertPath))
            failures.Add("TLS mode UserCert needs UserCertPath (--user-cert-path).");
        if (options.MaxConcurrentTranscodes < 1)
            failures.Add("MaxConcurrentTranscodes must be at least 1.");
        if (!RemotePairingEndpoint.IsValidPublicEndpoint(options.PublicEndpoint))
            failures.Add("Public endpoint must be an HTTPS origin with no credentials, path, query, or fragment.");

        foreach (var entry in options.ForwardedHeadersKnownNetworks ?? [])
        {
            if (!TryParseNetwork(entry, out var network))
                failures.Add($"Known network '{entry}' is not an IP address or CIDR network.");
            // On a LAN bind only exact proxy addresses are trusted, as the help text says.
            else if (options.BindMode == RemoteServerBindMode.Lan &&
                     network.PrefixLength != network.BaseAddress.GetAddressBytes().Length * 8)
                failures.Add($"Known network '{entry}' must be a single address (/32 or /128) on a Lan bind.");
        }

        return failures.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(failures);
    }

    /// <summary>A bare address counts as its own /32 or /128 network.</summary>
    internal static bool TryParseNetwork(string? value, out IPNetwork network)
    {
        var text = value?.Trim();
        if (IPAddress.TryParse(text, out var address) && !text!.Contains('/'))
        {
            network = new IPNetwork(address, address.GetAddressBytes().Length * 8);
            return true;
        }

        return IPNetwork.TryParse(text, out network);
    }
}
