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
            if (!TryParseNetwork(entry, out var address, out var prefix))
                failures.Add($"Known network '{entry}' is not an IP address or CIDR network.");
            // On a LAN bind only exact proxy addresses are trusted, as the help text says.
            else if (options.BindMode == RemoteServerBindMode.Lan && prefix != address.GetAddressBytes().Length * 8)
                failures.Add($"Known network '{entry}' must be a single address (/32 or /128) on a Lan bind.");
        }

        return failures.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(failures);
    }

    /// <summary>"address" or "address/prefix"; a bare address counts as its own /32 or /128 network.</summary>
    internal static bool TryParseNetwork(string? value, out IPAddress address, out int prefix)
    {
        var parts = (value ?? string.Empty).Trim().Split('/');
        prefix = -1;
        if (!IPAddress.TryParse(parts[0], out address!) || parts.Length > 2) return false;
        var bits = address.GetAddressBytes().Length * 8;
        prefix = parts.Length == 1 ? bits : int.TryParse(parts[1], out var parsed) ? parsed : -1;
        return prefix >= 0 && prefix <= bits;
    }
}
