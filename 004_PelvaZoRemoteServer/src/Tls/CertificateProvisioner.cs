using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PelvaZo.Remote.Server.Abstractions;
using PelvaZo.Remote.Server.Internal;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Remote.Server.Tls;

/// <summary>
/// Issues and rotates the host's self-signed TLS certificate. The certificate is
/// 2048-bit RSA / SHA-256, ~2-year validity, with a CN plus a SAN that lists localhost,
/// the loopback addresses and every non-loopback, non-link-local IPv4/IPv6 interface
/// address the host has at generation time. The PFX is protected by a randomly
/// generated password that's cached in the <see cref="ICertificatePasswordStore"/>.
/// </summary>
public sealed class CertificateProvisioner : IDisposable
{
    /// <summary>The well-known password ref the provisioner uses for the PFX it owns.</summary>
    public const string SelfSignedPasswordRef = "remote-server-self-signed";

    /// <summary>Grace window the runtime keeps the previous cert loaded after a rotate.</summary>
    public static readonly TimeSpan GraceWindow = TimeSpan.FromMinutes(5);

    private readonly string _pfxPath;
    private readonly ICertificatePasswordStore _passwordStore;
    private readonly ILogger<CertificateProvisioner> _logger;
    private readonly TimeProvider _clock;
    /// <summary>
    /// One gate serializes loading and regenerating, so the PFX file and its stored password are
    /// never written by two callers at once. ActiveCertificates and DropPreviousCertificate don't
    /// take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private X509Certificate2? _current;
    private X509Certificate2? _previous;
    private DateTimeOffset _previousExpiresAt = DateTimeOffset.MinValue;
    /// <summary>Last-write time of the PFX this instance loaded or wrote last.</summary>
    private DateTime _loadedWriteTime;

    /// <summary>Creates a new instance.</summary>
    public CertificateProvisioner(
        string pfxPath,
        ICertificatePasswordStore passwordStore,
        ILogger<CertificateProvisioner> logger,
        TimeProvider? clock = null)
    {
        _pfxPath = pfxPath ?? throw new ArgumentNullException(nameof(pfxPath));
        _passwordStore = passwordStore ?? throw new ArgumentNullException(nameof(passwordStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>True when a certificate has been loaded or generated.</summary>
    public bool HasCertificate => _current is not null;

    /// <summary>
    /// Loads the existing PFX (creating one if missing) and returns the loaded cert.
    /// Concurrent calls share a single load via the internal semaphore.
    /// </summary>
    public async Task<X509Certificate2> EnsureLoadedAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Once a cert is held, later calls return it without touching disk or the password
            // store. Only RegenerateAsync replaces it.
            if (_current is not null)
            {
                return _current;
            }

            if (File.Exists(_pfxPath))
            {
                string? password = await _passwordStore.TryGetAsync(SelfSignedPasswordRef, ct).ConfigureAwait(false);
                // A PFX without its password can't be opened, so this falls through to minting,
                // which overwrites the file.
                if (!string.IsNullOrEmpty(password))
                {
                    try
                    {
                        _current = LoadOwnPfx(password);
                        _logger.LogInformation(
                            "Loaded self-signed remote server certificate from {Path} (fingerprint {Fingerprint}, expires {NotAfter:u}).",
                            _pfxPath, FormatFingerprint(_current), _current.NotAfter.ToUniversalTime());
                        return _current;
                    }
                    catch (CryptographicException ex)
                    {
                        _logger.LogWarning(ex,
                            "Existing PFX at {Path} failed to load; regenerating.", _pfxPath);
                    }
                }
                else
                {
                    _logger.LogWarning(
                        "Existing PFX at {Path} has no stored password; regenerating.", _pfxPath);
                }
            }

            // Reached when the file is missing, the password is missing, or loading threw
            // CryptographicException. Any other exception propagates and leaves _current null.
            _current = await MintAndWriteLocked(ct).ConfigureAwait(false);
            RemoteServerLog.CertMinted(_logger, FormatFingerprint(_current), _current.NotAfter.ToUniversalTime());
            return _current!;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Generates a fresh self-signed cert, rewrites the PFX, and rotates
    /// the runtime's in-memory pair. The previous cert stays loaded for
    /// <see cref="GraceWindow"/> so in-flight TLS connections can finish.
    /// </summary>
    public async Task<X509Certificate2> RegenerateAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Mint before swapping, so a throw here leaves _current and _previous untouched.
            var fresh = await MintAndWriteLocked(ct).ConfigureAwait(false);
            Swap(fresh);

            _logger.LogWarning("Regenerated self-signed remote server certificate (fingerprint {Fingerprint}).",
                FormatFingerprint(fresh));
            RemoteServerLog.CertRotated(_logger, FormatFingerprint(fresh), fresh.NotAfter.ToUniversalTime());
            return fresh;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Loads the PFX again when another process (pelvazo-remote --regenerate-cert) rewrote it since
    /// this instance loaded or wrote it, and rotates to it as <see cref="RegenerateAsync"/> does.
    /// Returns the new certificate; null when none is loaded yet or the file holds no new one.
    /// </summary>
    public async Task<X509Certificate2?> ReloadIfChangedAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_current is null || !File.Exists(_pfxPath) || File.GetLastWriteTimeUtc(_pfxPath) == _loadedWriteTime)
            {
                return null;
            }

            string? password = await _passwordStore.TryGetAsync(SelfSignedPasswordRef, ct).ConfigureAwait(false);
            X509Certificate2 fresh;
            try
            {
                fresh = LoadOwnPfx(password ?? string.Empty);
            }
            catch (CryptographicException)
            {
                // The writer stores the new password after the file; a later call finds both.
                return null;
            }

            if (fresh.RawData.AsSpan().SequenceEqual(_current.RawData))
            {
                fresh.Dispose();
                return null;
            }

            Swap(fresh);
            RemoteServerLog.CertRotated(_logger, FormatFingerprint(fresh), fresh.NotAfter.ToUniversalTime());
            return fresh;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Makes <paramref name="fresh"/> current and keeps the one before it for the grace window.</summary>
    private void Swap(X509Certificate2 fresh)
    {
        var priorCurrent = _current;
        _current = fresh;
        if (priorCurrent is not null)
        {
            // Only one previous cert is kept. A second rotation inside the grace window
            // disposes the older one at once, cutting its window short.
            _previous?.Dispose();
            _previous = priorCurrent;
            // The window runs from the rotation moment on the injected clock. For example, a
            // rotation at 12:00 keeps the old cert listed until 12:05.
            _previousExpiresAt = _clock.GetUtcNow().Add(GraceWindow);
        }
    }

    /// <summary>
    /// Disposes the previous cert, if any, and clears its grace window.
    /// Safe to call on a timer; idempotent.
    /// </summary>
    public void DropPreviousCertificate()
    {
        // The exchange means concurrent callers dispose a given cert at most once.
        var prev = Interlocked.Exchange(ref _previous, null);
        prev?.Dispose();
        _previousExpiresAt = DateTimeOffset.MinValue;
    }

    /// <summary>The active and (in-grace) previous certificates, ordered active-first.</summary>
    public IReadOnlyList<X509Certificate2> ActiveCertificates
    {
        get
        {
            var list = new List<X509Certificate2>(2);
            if (_current is not null)
            {
                list.Add(_current);
            }

            // Past the window the previous cert is hidden but not disposed. That waits for
            // DropPreviousCertificate or Dispose.
            if (_previous is not null && _clock.GetUtcNow() < _previousExpiresAt)
            {
                list.Add(_previous);
            }

            return list;
        }
    }

    /// <summary>Fingerprint of the active certificate, or null when none is loaded.</summary>
    public string? CurrentFingerprint => _current is null ? null : FormatFingerprint(_current);

    /// <summary>The currently active certificate, or null when none is loaded. Used by the rotation service.</summary>
    public X509Certificate2? CurrentCertificate => _current;

    /// <summary>
    /// SHA-256 fingerprint formatted as colon-separated uppercase hex
    /// ("AA:BB:CC:…"). Stable across loads for the same certificate bytes.
    /// </summary>
    public static string FormatFingerprint(X509Certificate2 cert)
    {
        // Hashes the DER bytes, so the result doesn't depend on how the cert was loaded. 32 digest
        // bytes give 32 hex pairs and 31 colons, 95 characters in all.
        var hash = SHA256.HashData(cert.RawData);
        return string.Join(":", hash.Select(b => b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)));
    }

    private async Task<X509Certificate2> MintAndWriteLocked(CancellationToken ct)
    {
        // The minted instance is disposed on return. The runtime gets the copy reloaded from disk.
        using var minted = BuildSelfSignedCertificate(DateTimeOffset.UtcNow);
        var password = GeneratePfxPassword();
        // Every mint gets a new password, so the file and the stored password must both be
        // replaced.
        var bytes = minted.Export(X509ContentType.Pfx, password);

        var dir = Path.GetDirectoryName(_pfxPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        await File.WriteAllBytesAsync(_pfxPath, bytes, ct).ConfigureAwait(false);
        TryHardenPermissions(_pfxPath);
        // Written after the file, so the stored password matches the PFX now on disk.
        await _passwordStore.SetAsync(SelfSignedPasswordRef, password, ct).ConfigureAwait(false);

        // Re-load from disk so the runtime uses the same PFX that was just written.
        return LoadOwnPfx(password);
    }

    private X509Certificate2 LoadOwnPfx(string password)
    {
        _loadedWriteTime = File.GetLastWriteTimeUtc(_pfxPath);
        return LoadPfx(_pfxPath, password);
    }

    private static X509Certificate2 LoadPfx(string path, string password)
    {
        // On Windows the key isn't loaded as ephemeral, since Schannel can't use an ephemeral
        // private key for TLS server authentication.
        var flags = OperatingSystem.IsWindows()
            ? X509KeyStorageFlags.Exportable
            : X509KeyStorageFlags.EphemeralKeySet | X509KeyStorageFlags.Exportable;

        // X509CertificateLoader.LoadPkcs12FromFile is the .NET 10 replacement for the
        // obsoleted X509Certificate2 .ctor (SYSLIB0057). The resulting certificate is
        // already a managed X509Certificate2; no further wrapping is needed.
        return X509CertificateLoader.LoadPkcs12FromFile(path, password, flags);
    }

    private static X509Certificate2 BuildSelfSignedCertificate(DateTimeOffset now)
    {
        // CreateSelfSigned returns a cert that carries the private key, so this RSA instance can
        // be disposed afterwards.
        using var rsa = RSA.Create(keySizeInBits: 2048);
        var subjectName = "CN=pelvazo-" + Environment.MachineName;
        var request = new CertificateRequest(subjectName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: false, hasPathLengthConstraint: false, pathLengthConstraint: 0, critical: true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") /* serverAuth */ }, critical: false));
        request.CertificateExtensions.Add(BuildSubjectAlternativeNames());

        // Backdated so a client whose clock runs a little behind doesn't reject the cert as not
        // yet valid. For example, minted at 10:00 gives validity from 09:55, ending two years
        // later.
        var notBefore = now - TimeSpan.FromMinutes(5);
        var notAfter = now.AddYears(2);
        return request.CreateSelfSigned(notBefore, notAfter);
    }

    private static X509Extension BuildSubjectAlternativeNames()
    {
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        var hostName = Environment.MachineName;
        // Skipped when empty or equal to "localhost", which avoids a duplicate DNS entry.
        if (!string.IsNullOrEmpty(hostName) &&
            !string.Equals(hostName, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            san.AddDnsName(hostName);
        }

        san.AddIpAddress(IPAddress.Loopback);
        san.AddIpAddress(IPAddress.IPv6Loopback);
        // Addresses are captured at mint time. An address the host gains later isn't covered until
        // the next regeneration.
        foreach (var address in EnumerateInterfaceAddresses())
        {
            san.AddIpAddress(address);
        }

        return san.Build(critical: false);
    }

    private static IEnumerable<IPAddress> EnumerateInterfaceAddresses()
    {
        NetworkInterface[] interfaces;
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            // If interfaces can't be listed, the SAN still holds localhost and both loopback
            // addresses.
            yield break;
        }

        foreach (var nic in interfaces)
        {
            // Interfaces that are down or loopback contribute nothing.
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }

            IPInterfaceProperties props;
            try
            {
                props = nic.GetIPProperties();
            }
            catch (NetworkInformationException)
            {
                continue;
            }

            foreach (var unicast in props.UnicastAddresses)
            {
                var address = unicast.Address;
                if (address.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6))
                {
                    continue;
                }
                // Loopback addresses are already added explicitly by the caller.
                if (IPAddress.IsLoopback(address))
                {
                    continue;
                }
                // Link-local IPv6 (fe80::…) is rarely useful and confuses SANs; skip.
                if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv6LinkLocal)
                {
                    continue;
                }

                yield return address;
            }
        }
    }

    private static string GeneratePfxPassword()
    {
        // 32 random bytes → ~43 char URL-safe base64.
        var bytes = RandomNumberGenerator.GetBytes(32);
        // 32 bytes make 44 base64 characters with one '='. Trimming leaves 43, and '+' and '/'
        // become '-' and '_'.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static void TryHardenPermissions(string path)
    {
        // File.SetUnixFileMode isn't supported on Windows, so the file keeps its default ACL
        // there.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
        {
            return;
        }

        try
        {
            // Owner read/write only (0600).
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
            // Best-effort; an unprivileged daemon may not be allowed to chmod and that's fine
            // – the per-user data directory is already private to that user.
        }
    }

    /// <summary>Releases owned certificates.</summary>
    public void Dispose()
    {
        _current?.Dispose();
        _previous?.Dispose();
        _gate.Dispose();
    }
}
