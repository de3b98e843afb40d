using System.Globalization;
using LibVLCSharp.Shared;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Playback.LibVlc;

/// <summary>
/// Plays one track at a time through a LibVLC media player from <see cref="LibVlcPlayerFactory"/>.
/// LibVLC gives no spectrum and no per-track ReplayGain values, so FftDataAvailable is never raised
/// and SupportsReplayGain keeps the interface's false.
/// </summary>
public sealed class LibVlcAudioPlayer : IAudioPlayer
{
    private readonly LibVlcPlayerFactory _factory;
    private readonly MediaPlayer _player;
    private readonly Equalizer _equalizer = new();
    private readonly float[] _eqGains = new float[10];
    private readonly object _sync = new();
    private Media? _media;
    private MediaInput? _input;
    private readonly HttpClient? _http;
    private long _requests;
    private string? _currentFilePath;
    private TimeSpan _startPosition;
    private bool _started;
    private float _volume = 1f;
    private bool _eqEnabled;
    private long _generation;
    private bool _disposed;

    /// <param name="httpClient">When given, http(s) tracks are fetched through it (a client that
    /// sends the remote server's token and pins its certificate) and played from memory; without
    /// it LibVLC opens the URL itself.</param>
    public LibVlcAudioPlayer(LibVlcPlayerFactory factory, HttpClient? httpClient = null)
    {
        _factory = factory;
        _http = httpClient;
        _player = factory.CreateMediaPlayer();
        _player.TimeChanged += OnTimeChanged;
        _player.EndReached += OnEndReached;
        _player.EncounteredError += OnEncounteredError;
    }

    public AudioPlayerState State { get; private set; }

    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            _player.Volume = (int)Math.Round(_volume * 100);
        }
    }

    /// <summary>
    /// Until LibVLC reports a time, the position is where the track was asked to start.
    /// </summary>
    public TimeSpan Position
    {
        get
        {
            var time = _started ? _player.Time : -1;
            return time >= 0 ? TimeSpan.FromMilliseconds(time) : _startPosition;
        }
    }

    public TimeSpan Duration
    {
        get
        {
            var length = _player.Length;
            if (length <= 0) length = _media?.Duration ?? 0;
            return length > 0 ? TimeSpan.FromMilliseconds(length) : TimeSpan.Zero;
        }
    }

    public bool EqualizerEnabled
    {
        get => _eqEnabled;
        set
        {
            _eqEnabled = value;
            ApplyEqualizer();
        }
    }

    public bool VolumeNormalizationEnabled { get; set; }

    public bool ReplayGainEnabled { get; set; }

    public string ReplayGainMode { get; set; } = "off";

    public bool SupportsUrlPlayback => true;

    public event EventHandler<TimeSpan>? PositionChanged;
    public event EventHandler? TrackEnded;
    public event EventHandler<PlaybackErrorEventArgs>? PlaybackError;
    public event EventHandler<float[]>? FftDataAvailable { add { } remove { } }

    public void SetReplayGainValues(float? trackGainDb, float? trackPeak, float? albumGainDb, float? albumPeak, bool isSequentialAlbumPlay)
    {
    }

    public Task PlayAsync(string filePath, string? fileFormat = null)
        => PlayFromPositionAsync(filePath, TimeSpan.Zero, fileFormat);

    public async Task PlayFromPositionAsync(string filePath, TimeSpan startPosition, string? fileFormat = null)
    {
        var (request, input) = await FetchAsync(filePath).ConfigureAwait(false);
        lock (_sync)
        {
            if (request != _requests) return;
            Load(filePath, startPosition, input);
            Start();
        }
    }

    /// <summary>
    /// Loads and parses the track so Duration is known, without starting it.
    /// </summary>
    public async Task PrepareAsync(string filePath, TimeSpan startPosition, string? fileFormat = null)
    {
        Media media;
        var (request, input) = await FetchAsync(filePath).ConfigureAwait(false);
        lock (_sync)
        {
            if (request != _requests) return;
            media = Load(filePath, startPosition, input);
            State = AudioPlayerState.Paused;
        }
        await media.Parse(IsUrl(filePath) ? MediaParseOptions.ParseNetwork : MediaParseOptions.ParseLocal)
            .ConfigureAwait(false);
    }

    public void Pause()
    {
        lock (_sync)
        {
            if (State != AudioPlayerState.Playing) return;
            _player.SetPause(true);
            State = AudioPlayerState.Paused;
        }
    }

    public void Resume()
    {
        lock (_sync)
        {
            if (State != AudioPlayerState.Paused) return;
            // A prepared track has not been started yet; a paused one continues where it stopped.
            if (_started) _player.SetPause(false);
            else Start();
            State = AudioPlayerState.Playing;
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            _generation++;
            _player.Stop();
            _started = false;
            _startPosition = TimeSpan.Zero;
            _currentFilePath = null;
            State = AudioPlayerState.Stopped;
        }
    }

    public void Seek(TimeSpan position)
    {
        lock (_sync)
        {
            if (_currentFilePath is null) return;
            var target = position < TimeSpan.Zero ? TimeSpan.Zero : position;
            // LibVLC seeks only a started track; a prepared one is loaded again at the new start.
            if (_started) _player.Time = (long)target.TotalMilliseconds;
            else Load(_currentFilePath, target, _input);
        }
    }

    public void SetEqualizerBand(int bandIndex, float gainDb)
    {
        if (bandIndex < 0 || bandIndex >= _eqGains.Length) return;
        _eqGains[bandIndex] = gainDb;
        ApplyEqualizer();
    }

    public void SetEqualizerBands(float[] gains)
    {
        var count = Math.Min(gains.Length, _eqGains.Length);
        for (int i = 0; i < count; i++) _eqGains[i] = gains[i];
        ApplyEqualizer();
    }

    public float GetEqualizerBand(int bandIndex)
        => bandIndex < 0 || bandIndex >= _eqGains.Length ? 0f : _eqGains[bandIndex];

    /// <summary>
    /// Reads an http(s) track whole through the client, when there is one; the number tells a
    /// later request apart, whose track wins. A failed read is reported as a playback error.
    /// </summary>
    private async Task<(long Request, MediaInput? Input)> FetchAsync(string filePath)
    {
        var request = Interlocked.Increment(ref _requests);
        if (_http is null || !IsUrl(filePath)) return (request, null);
        try
        {
            var bytes = await _http.GetByteArrayAsync(new Uri(filePath)).ConfigureAwait(false);
            return (request, new StreamMediaInput(new MemoryStream(bytes, writable: false)));
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            PlaybackError?.Invoke(this, new PlaybackErrorEventArgs(filePath, "PlaybackFailed", ex));
            return (0, null);
        }
    }

    private Media Load(string filePath, TimeSpan startPosition, MediaInput? input = null)
    {
        _generation++;
        _player.Stop();
        var media = input is not null
            ? new Media(_factory.LibVLC, input)
            : IsUrl(filePath)
            ? new Media(_factory.LibVLC, new Uri(filePath))
            : new Media(_factory.LibVLC, filePath, FromType.FromPath);
        if (startPosition > TimeSpan.Zero)
            media.AddOption(":start-time=" + startPosition.TotalSeconds.ToString(CultureInfo.InvariantCulture));
        _player.Media = media;
        _media?.Dispose();
        _media = media;
        if (!ReferenceEquals(_input, input)) _input?.Dispose();
        _input = input;
        _currentFilePath = filePath;
        _startPosition = startPosition;
        _started = false;
        return media;
    }

    private void Start()
    {
        _player.Volume = (int)Math.Round(_volume * 100);
        _player.Play();
        _started = true;
        State = AudioPlayerState.Playing;
    }

    private void ApplyEqualizer()
    {
        // LibVLC's equalizer also has ten bands, low to high; the player's bands map to them in order.
        for (uint band = 0; band < _eqGains.Length; band++) _equalizer.SetAmp(_eqGains[band], band);
        if (_eqEnabled) _player.SetEqualizer(_equalizer);
        else _player.UnsetEqualizer();
    }

    private static bool IsUrl(string filePath) =>
        filePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        filePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    private void OnTimeChanged(object? sender, MediaPlayerTimeChangedEventArgs e)
        => PositionChanged?.Invoke(this, TimeSpan.FromMilliseconds(e.Time));

    // LibVLC raises its events on its own thread, where calling back into the player (as a handler
    // starting the next track does) would deadlock; the end and error are raised from the pool, and
    // only if no newer track was loaded meanwhile.
    // A track that ran to its end reports its full length as its position, so a handler that
    // reads Position after the end sees how far it was played.
    private void OnEndReached(object? sender, EventArgs e)
        => Finish(Volatile.Read(ref _generation), () => TrackEnded?.Invoke(this, EventArgs.Empty), ended: true);

    private void OnEncounteredError(object? sender, EventArgs e)
    {
        var filePath = _currentFilePath ?? "unknown";
        Finish(Volatile.Read(ref _generation),
            () => PlaybackError?.Invoke(this, new PlaybackErrorEventArgs(filePath, "PlaybackFailed")));
    }

    private void Finish(long generation, Action raise, bool ended = false)
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            lock (_sync)
            {
                if (_disposed || generation != _generation) return;
                if (ended) _startPosition = Duration;
                _started = false;
                State = AudioPlayerState.Stopped;
            }
            raise();
        });
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _player.TimeChanged -= OnTimeChanged;
            _player.EndReached -= OnEndReached;
            _player.EncounteredError -= OnEncounteredError;
            _player.Stop();
            _player.Dispose();
            _media?.Dispose();
            _input?.Dispose();
            _equalizer.Dispose();
        }
    }
}
