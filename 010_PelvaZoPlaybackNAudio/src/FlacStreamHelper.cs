namespace PelvaZo.Playback.NAudio;

/// <summary>
/// Positions FLAC data at its "fLaC" marker, past an ID3v2 tag that some taggers put in front.
/// </summary>
public static class FlacStreamHelper
{
    public static Stream OpenFlacStream(string filePath)
    {
        var stream = File.OpenRead(filePath);
        try
        {
            SkipId3v2IfPresent(stream);
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Leaves the stream just past an ID3v2 tag at its position, or where it was when there is none.
    /// </summary>
    public static void SkipId3v2IfPresent(Stream stream)
    {
        var start = stream.Position;
        Span<byte> header = stackalloc byte[10];
        if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length ||
            header[0] != 'I' || header[1] != 'D' || header[2] != '3')
        {
            stream.Position = start;
            return;
        }

        // The tag size is four 7-bit bytes and leaves out the header and the footer (flag 0x10).
        var size = (header[6] & 0x7F) << 21 | (header[7] & 0x7F) << 14 | (header[8] & 0x7F) << 7 | (header[9] & 0x7F);
        stream.Position = start + header.Length + size + ((header[5] & 0x10) != 0 ? 10 : 0);
    }
}
