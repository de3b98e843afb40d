using PelvaZo.Domain.Models;

namespace PelvaZo.Remote.Server;

/// <summary>
/// Reads the remote-server modes stored as text in preferences, configuration and the command line.
/// </summary>
public static class RemoteServerPreferences
{
    /// <summary>
    /// Case and '-' are ignored ("user-cert" is UserCert). Blank or unknown text gives null, which
    /// means the automatic mode for the bind.
    /// </summary>
    public static RemoteServerTlsMode? ParseTlsMode(string? value)
        => Enum.TryParse<RemoteServerTlsMode>(value?.Replace("-", string.Empty).Trim(), true, out var mode)
           && Enum.IsDefined(mode) ? mode : null;

    /// <summary>Only "Lan" (any case) binds the network; anything else stays on loopback.</summary>
    public static RemoteServerBindMode ParseBindMode(string? value)
        => string.Equals(value?.Trim(), nameof(RemoteServerBindMode.Lan), StringComparison.OrdinalIgnoreCase)
            ? RemoteServerBindMode.Lan
            : RemoteServerBindMode.Loopback;

    /// <summary>
    /// The options a desktop app starts its hosted server with, from the settings saved in
    /// <paramref name="prefs"/>; a blank certificate path means none.
    /// </summary>
    public static void ApplyTo(RemoteServerOptions o, UserPreferences prefs)
    {
        o.Enabled = true;
        o.BindMode = ParseBindMode(prefs.RemoteServerBindMode);
        o.Port = Math.Clamp(prefs.RemoteServerPort, 1, 65535);
        o.AdvertiseMdns = prefs.RemoteServerAdvertiseMdns;
        o.TlsMode = ParseTlsMode(prefs.RemoteServerTlsMode);
        o.UserCertPath = string.IsNullOrWhiteSpace(prefs.RemoteServerUserCertPath) ? null : prefs.RemoteServerUserCertPath;
        o.UserCertPasswordRef = o.UserCertPath is null ? null : prefs.RemoteServerUserCertPasswordRef;
        o.TrustForwardedHeaders = prefs.RemoteServerTrustForwardedHeaders;
        o.ForwardedHeadersKnownNetworks = (prefs.RemoteServerForwardedHeadersKnownNetworks ?? string.Empty)
            .Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        o.PublicEndpoint = prefs.RemoteServerPublicEndpoint;
    }
}
