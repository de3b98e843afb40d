using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Pairing payload encoded into a QR code. The phone scans it, decodes,
/// and uses these fields to pair with the server.
///
/// Wire format
/// -----------
/// JSON object → UTF-8 bytes → base64url (no padding). The QR code itself
/// carries the base64url string. Versioned via <see cref="V"/>; unknown
/// versions are refused rather than guessed at.
/// </summary>
public sealed record PairingBlob(
    [property: JsonPropertyName("v")]               int     V,
    [property: JsonPropertyName("endpoint")]        string  Endpoint,
    [property: JsonPropertyName("serverName")]      string  ServerName,
    [property: JsonPropertyName("deviceName")]      string  DeviceName,
    [property: JsonPropertyName("token")]           string  Token,
    [property: JsonPropertyName("certFingerprint")] string? CertFingerprint)
{
    /// <summary>Current blob version. Bumped when the wire shape changes.</summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Encode to a base64url string, ready for QR generation or clipboard
    /// export.
    /// </summary>
    public string Encode()
    {
        // Validation runs before serializing, so an invalid blob never reaches a QR code or the
        // clipboard; the encoder throws FormatException just as the decoder does.
        Validate(this);
        var json  = JsonSerializer.SerializeToUtf8Bytes(this, s_json);
        return Base64UrlEncode(json);
    }

    /// <summary>
    /// Decode a base64url string back to a blob. Throws
    /// <see cref="FormatException"/> on malformed input.
    /// </summary>
    public static PairingBlob Decode(string encoded)
    {
        if (string.IsNullOrWhiteSpace(encoded))
            throw new FormatException("Pairing blob is empty.");

        byte[] bytes;
        // Trimming first tolerates whitespace or a trailing newline from a paste or scanner.
        try { bytes = Base64UrlDecode(encoded.Trim()); }
        catch (Exception ex) { throw new FormatException("Pairing blob is not valid base64url.", ex); }

        PairingBlob? blob;
        // Any decode failure (bad base64, bad JSON, null) surfaces as FormatException, so callers
        // need to catch only one type.
        try { blob = JsonSerializer.Deserialize<PairingBlob>(bytes, s_json); }
        catch (JsonException ex) { throw new FormatException("Pairing blob is not valid JSON.", ex); }
        // A JSON literal null deserializes to null without throwing.
        if (blob is null) throw new FormatException("Pairing blob decoded to null.");

        // Decoded input goes through the same checks as encoded input, so a blob from another
        // producer is held to the same rules.
        Validate(blob);
        return blob;
    }

    private static void Validate(PairingBlob blob)
    {
        // Exact match: older and newer versions are both refused.
        if (blob.V != CurrentVersion)
            throw new FormatException($"Unsupported pairing blob version {blob.V}; expected {CurrentVersion}.");

        if (string.IsNullOrWhiteSpace(blob.Endpoint))
            throw new FormatException("Pairing blob is missing endpoint.");
        if (!Uri.TryCreate(blob.Endpoint, UriKind.Absolute, out var uri))
            throw new FormatException($"Pairing blob endpoint '{blob.Endpoint}' is not a valid absolute URI.");
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            throw new FormatException($"Pairing blob endpoint scheme '{uri.Scheme}' is not http or https.");
        // Cleartext HTTP only on loopback. A non-loopback http:// endpoint
        // would expose the bearer token and every API call in the clear on
        // the LAN. https endpoints with a private LAN IP and TOFU fingerprint
        // are still allowed.
        if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
            throw new FormatException("Cleartext HTTP pairing endpoints are allowed only on loopback.");
        // An http pairing with a certificate fingerprint is incoherent: there is
        // no server certificate to pin.
        // Reject it at the boundary rather than failing later on the phone.
        if (uri.Scheme == Uri.UriSchemeHttp && blob.CertFingerprint is not null)
            throw new FormatException("A certificate fingerprint cannot be used with an HTTP endpoint.");

        if (string.IsNullOrWhiteSpace(blob.DeviceName))
            throw new FormatException("Pairing blob is missing device name.");
        if (string.IsNullOrWhiteSpace(blob.Token))
            throw new FormatException("Pairing blob is missing token.");

        // Cert fingerprint, when present, must look like a SHA-256 hex
        // fingerprint (32 hex pairs separated by colons). Catches a class of
        // clipboard / decoder bug where the fingerprint slot holds garbage;
        // pinning a garbage fingerprint would otherwise silently fail on
        // every TLS handshake.
        if (blob.CertFingerprint is not null && !LooksLikeSha256Fingerprint(blob.CertFingerprint))
            throw new FormatException($"Pairing blob cert fingerprint '{blob.CertFingerprint}' is not a valid SHA-256 colon-hex fingerprint.");
    }

    // Colon-separated form only, hex digits in either case.
    private static bool LooksLikeSha256Fingerprint(string fp)
    {
        // 32 hex pairs give 64 digits, and the 31 colons sit between them, so a valid value is
        // exactly 95 characters.
        const int hexWithColons = 64 + 31; // 64 chars + 31 colons
        if (fp.Length != hexWithColons) return false;
        for (var i = 0; i < fp.Length; i++)
        {
            // Every third character (indices 2, 5, 8...) must be a colon, e.g. "AB:cd:01..."; all
            // other positions must be hex digits.
            var isColonSlot = i % 3 == 2;
            if (isColonSlot ? fp[i] != ':' : !Uri.IsHexDigit(fp[i]))
                return false;
        }
        return true;
    }

    // ---- base64url primitives ----------------------------------------------

    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    private static byte[] Base64UrlDecode(string s)
    {
        var padded = s.Replace('-', '+').Replace('_', '/');
        // Re-add padding the standard decoder wants.
        switch (padded.Length % 4)
        {
            // Length mod 4 of 2 means one trailing byte, 3 means two; a remainder of 1 can never
            // come from base64 output.
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
            // Remainder 0 needs no padding and falls through.
            case 1: throw new FormatException("Invalid base64url length.");
        }
        return Convert.FromBase64String(padded);
    }

    private static readonly JsonSerializerOptions s_json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // Encode a missing CertFingerprint as null rather than omitting; consumers
        // should be explicit about TOFU vs. pinning.
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}
