namespace PelvaZo.Remote.Client;

/// <summary>
/// A remote file read whole into memory, so decoders that seek (such as FLAC readers) can play it.
/// </summary>
public sealed class BufferingRemoteStream : MemoryStream
{
    private BufferingRemoteStream(byte[] content) : base(content, writable: false)
    {
    }

    public static async Task<BufferingRemoteStream> CreateAsync(HttpClient httpClient, Uri uri, CancellationToken cancellationToken)
    {
        var content = await httpClient.GetByteArrayAsync(uri, cancellationToken).ConfigureAwait(false);
        return new BufferingRemoteStream(content);
    }
}
