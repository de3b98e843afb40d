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
}
