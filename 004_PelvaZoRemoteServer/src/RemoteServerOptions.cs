namespace PelvaZo.Remote.Server;

/// <summary>
/// How and where the remote server listens. Bound from the "RemoteServer" configuration section
/// or set by the settings screen through <see cref="RemoteServerController.ApplyAsync"/>.
/// </summary>
public sealed class RemoteServerOptions
{
    /// <summary>
    /// The settings toggle: <see cref="RemoteServerController.ApplyAsync"/> restarts the server only
    /// when it is on.
    /// </summary>
    public bool Enabled { get; set; }

    public RemoteServerBindMode BindMode { get; set; } = RemoteServerBindMode.Loopback;

    public int Port { get; set; } = 5734;

    /// <summary>Advertises the server over mDNS; only a Lan bind is advertised.</summary>
    public bool AdvertiseMdns { get; set; } = true;

    /// <summary>Null means automatic: SelfSigned for a Lan bind, None for Loopback.</summary>
    public RemoteServerTlsMode? TlsMode { get; set; }

    /// <summary>PKCS#12 file used when <see cref="TlsMode"/> is UserCert.</summary>
    public string? UserCertPath { get; set; }

    /// <summary>Key under which the certificate password store holds the PFX password.</summary>
    public string? UserCertPasswordRef { get; set; }

    /// <summary>Honors X-Forwarded-For/-Proto from the proxies in <see cref="ForwardedHeadersKnownNetworks"/>.</summary>
    public bool TrustForwardedHeaders { get; set; }

    /// <summary>Trusted proxy addresses or CIDR networks.</summary>
    public List<string> ForwardedHeadersKnownNetworks { get; set; } = new();

    /// <summary>Client-facing HTTPS origin written into new pairing blobs.</summary>
    public string? PublicEndpoint { get; set; }

    /// <summary>Explicit FFmpeg executable; otherwise the managed install or PATH.</summary>
    public string? FfmpegPath { get; set; }

    public int MaxConcurrentTranscodes { get; set; } = 4;

    public RemoteServerTlsMode EffectiveTlsMode()
        => TlsMode ?? (BindMode == RemoteServerBindMode.Lan ? RemoteServerTlsMode.SelfSigned : RemoteServerTlsMode.None);
}
