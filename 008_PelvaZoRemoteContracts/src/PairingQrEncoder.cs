using QRCoder;

namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Renders a <see cref="PairingBlob"/> as a QR code. Lives next to the blob
/// so every caller renders it with the same error-correction level.
/// </summary>
public static class PairingQrEncoder
{
    /// <summary>
    /// Build a QR code (PNG) for the given blob. <paramref name="pixelsPerModule"/>
    /// scales each QR module to that many pixels in the output image; 8 is a
    /// reasonable default for a phone scan from a few inches away.
    /// The output is a complete PNG file so any image decoder can load it
    /// without needing the surrounding context.
    /// </summary>
    public static byte[] EncodePng(PairingBlob blob, int pixelsPerModule = 8)
    {
        if (blob is null) throw new ArgumentNullException(nameof(blob));
        if (pixelsPerModule < 1) throw new ArgumentOutOfRangeException(nameof(pixelsPerModule));

        var payload = blob.Encode();

        using var generator = new QRCodeGenerator();
        // Level M recovers roughly 15% of damaged modules; the payload length decides which QR
        // version size is chosen.
        using var data      = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        using var qr        = new PngByteQRCode(data);

        // Quiet zones keep the blank margin that scanners need to find the code, even when the PNG
        // is placed on a busy background.
        return qr.GetGraphic(pixelsPerModule, drawQuietZones: true);
    }
}
