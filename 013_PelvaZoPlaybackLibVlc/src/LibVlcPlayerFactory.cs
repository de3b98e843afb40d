/*
 * Lazily builds one shared LibVLC engine, with video off and quiet logging, and creates media
 * players bound to it. Dispose frees the engine and clears the cached instance, so a later
 * Instance call builds a new one.
 */
using LibVLCSharp.Shared;

namespace PelvaZo.Playback.LibVlc;

public sealed class LibVlcPlayerFactory : IDisposable
{
    private static readonly object Lock = new();
    private static LibVlcPlayerFactory? _instance;
    private readonly LibVLC _libVlc;
    private bool _disposed;

    private LibVlcPlayerFactory()
    {
        // Loads the native LibVLC libraries, which must happen before constructing LibVLC.
        Core.Initialize();

        _libVlc = new LibVLC("--no-video", "--quiet");
    }

    public static LibVlcPlayerFactory Instance
    {
        get
        {
            if (_instance is not null)
            {
                return _instance;
            }

            lock (Lock)
            {
                _instance ??= new LibVlcPlayerFactory();
            }

            return _instance;
        }
    }

    public LibVLC LibVLC => _libVlc;

    public MediaPlayer CreateMediaPlayer()
    {
        return new MediaPlayer(_libVlc);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _libVlc.Dispose();
        _instance = null;
    }
}
