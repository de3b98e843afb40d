/*
 * Chooses the base URL a pairing uses: a configured public HTTPS origin if one is given, otherwise
 * the default endpoint together with the local certificate fingerprint; a public origin returns no
 * fingerprint.
 */
using System;

namespace PelvaZo.Remote.Server;

public static class RemotePairingEndpoint
{
    public static (string BaseUrl, string? ObservedFingerprint) Resolve(string? publicEndpoint, string defaultEndpoint, string localCertFingerprint)
    {
        var trimmed = publicEndpoint?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return (defaultEndpoint, localCertFingerprint);
        }

        if (!IsValidPublicEndpoint(trimmed))
        {
            throw new ArgumentException("Public endpoint must be an HTTPS origin with no credentials, path, query, or fragment.", nameof(publicEndpoint));
        }

        return (trimmed.TrimEnd('/'), null);
    }

    public static bool IsValidPublicEndpoint(string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // Blank counts as valid because Resolve treats it as use the default.
            return true;
        }

        if (trimmed.Length > 2048 || trimmed.Contains('?') || trimmed.Contains('#'))
        {
            return false;
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.Scheme == Uri.UriSchemeHttps &&
            !uri.IsLoopback &&
            !string.IsNullOrEmpty(uri.Host) &&
            string.IsNullOrEmpty(uri.UserInfo) &&
            uri.AbsolutePath == "/" &&
            string.IsNullOrEmpty(uri.Query) &&
            string.IsNullOrEmpty(uri.Fragment);
    }
}
