/*
 * Plays local audio files and HTTP(S) streams through NAudio, with two playback paths. The
 * ordinary path opens one decoder, wraps it in an equalizer, ReplayGain, normalization and FFT
 * chain, and hands it to an output device, falling back to a second device when Init throws. The
 * gapless path gives a GaplessSampleRouter the current track source, lets PrepareNextAsync stage
 * the following track, and starts a background worker that turns router notices, end-of-sequence
 * stops and FFT data into events. Every load first calls BeginPlaybackOperation, which stops
 * current playback, bumps a generation counter and installs a fresh cancellation source. The slow
 * open then runs outside _playbackSync, and its result is adopted only if that generation is still
 * current. Reader, router and operation fields are shared under _playbackSync, and
 * StartSequenceAsync must install a router before PrepareNextAsync can return anything but
 * Cancelled.
 */
using PelvaZo.Domain;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;

using System.Collections.Concurrent;

using NAudio.Flac;
using NAudio.Vorbis;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

using System.Timers;

namespace PelvaZo.Playback.NAudio;

/// <summary>
/// Audio player implementation using NAudio.
/// Supports 10-band parametric equalizer and volume normalization.
/// </summary>
public sealed class AudioPlayer : IAudioPlayer, IGaplessAudioPlayer
{
    /// <summary>
    /// Primary output factory; when Init on one of its players throws, playback is retried on
    /// CreateFallbackWaveOut.
    /// </summary>
    private readonly IWavePlayerFactory _playerFactory;
    /// <summary>
    /// Only the internal constructor sets this; when it is null, CreateFallbackWaveOut builds a
    /// plain WaveOut instead.
    /// </summary>
    private readonly Func<IWavePlayer>? _fallbackFactory;
    private readonly AudioOutputSettings _outputSettings;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the HttpClient itself, so Dispose never disposes a
    /// caller's client.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Drives PositionChanged while something is playing; it is started and stopped together with
    /// playback.
    /// </summary>
    private readonly System.Timers.Timer _positionTimer;
    /// <summary>
    /// Guards the reader fields, the gapless router, _playbackOperationId and the pending
    /// cancellation sources, which async loads, the timer, the worker and user calls all touch.
    /// </summary>
    private readonly object _playbackSync = new();

    /// <summary>
    /// Null while paused in exclusive mode, after PrepareAsync and after Stop; Resume treats null
    /// as a cue to rebuild the output.
    /// </summary>
    private IWavePlayer? _wavePlayer;
    /// <summary>
    /// At most one of these four readers is set at a time, because each PlaybackReaderResources
    /// from CreatePlaybackReaderAsync carries exactly one.
    /// </summary>
    private AudioFileReader? _reader;
    private MediaFoundationReader? _mfReader; // For streaming (HTTP)
    private VorbisWaveReader? _vorbisReader; // For OGG Vorbis
    private global::NAudio.Flac.FlacReader? _flacReader; // For FLAC
    /// <summary>
    /// Carries the volume for Vorbis, FLAC and Media Foundation readers; AudioFileReader applies
    /// volume itself and leaves this null.
    /// </summary>
    private VolumeSampleProvider? _volumeProvider;
    /// <summary>
    /// The equalizer, ReplayGain and normalizer fields point at the most recent chain built by
    /// CreateEqChain, so property setters reach the live chain.
    /// </summary>
    private EqualizerSampleProvider? _equalizer;
    private VolumeNormalizationSampleProvider? _normalizer;
    private ReplayGainSampleProvider? _replayGain;
    private SampleAggregator? _aggregator;
    /// <summary>
    /// Stored even with nothing loaded so that every new reader or gapless state starts at this
    /// level.
    /// </summary>
    private float _volume = 1.0f;  // 0.0 to 1.0
    /// <summary>
    /// Kept across tracks; each new equalizer and each new gapless DSP state copies all ten values
    /// from here.
    /// </summary>
    private readonly float[] _eqGains = new float[10];  // Current EQ gains for all 10 bands
    private bool _eqEnabled;
    private bool _normEnabled;
    private bool _replayGainEnabled;
    /// <summary>
    /// Passed to ReplayGainPlayback.Select; a null assignment is stored as "off".
    /// </summary>
    private string _replayGainMode = "off";
    private ReplayGainSelection _replayGainSelection;
    /// <summary>
    /// Position captured when an exclusive-mode pause releases the device, so the reader can be put
    /// back there after teardown.
    /// </summary>
    private TimeSpan? _exclusivePausePosition;
    private bool _disposed;
    private string? _currentFilePath;
    /// <summary>
    /// Generation counter bumped by each load, by Stop and by gapless seeks and exclusive pauses;
    /// async work compares a snapshot against it to find out that its result is stale.
    /// </summary>
    private long _playbackOperationId;
    /// <summary>
    /// Cancellation source of the load in flight; it is cleared when that load completes or fails,
    /// and IsCurrentOperation requires a match by reference.
    /// </summary>
    private CancellationTokenSource? _pendingPlaybackCancellation;
    /// <summary>
    /// Allows one next-track load at a time in PrepareNextAsync.
    /// </summary>
    private readonly SemaphoreSlim _nextLoadGate = new(1, 1);
    /// <summary>
    /// Serializes notice delivery between the background worker and SynchronizeTransitionsAsync so
    /// notices are never dequeued by both at once.
    /// </summary>
    private readonly SemaphoreSlim _noticeDeliveryGate = new(1, 1);
    /// <summary>
    /// Cancels the background worker; Dispose signals it and disposes it only after the worker task
    /// ends.
    /// </summary>
    private readonly CancellationTokenSource _gaplessWorkerCancellation = new();
    /// <summary>
    /// Stop events seen in gapless mode wait here until the worker raises TrackEnded or
    /// PlaybackError for them.
    /// </summary>
    private readonly ConcurrentQueue<SequenceTerminal> _sequenceTerminals = new();
    private GaplessSampleRouter? _gaplessRouter;
    private SharedPlaybackDspState? _gaplessDsp;
    /// <summary>
    /// Cancellation and lease of the preload in flight, so InvalidateNextCore can cancel the load
    /// and revoke the lease.
    /// </summary>
    private CancellationTokenSource? _pendingNextCancellation;
    private PlaybackTransitionLease? _pendingNextLease;
    /// <summary>
    /// Bumped by every InvalidateNextCore; a preload that captured an older value discards its
    /// result.
    /// </summary>
    private long _nextVersion;
    /// <summary>
    /// Holds 0 or 1 and is set with Interlocked so only the first stop of a gapless session is
    /// queued; it is reset when a session starts or the router is repositioned.
    /// </summary>
    private int _terminalQueued;
    /// <summary>
    /// Only the newest spectrum is kept; the worker swaps it out, and a spectrum that arrives
    /// before it does replaces the previous one.
    /// </summary>
    private float[]? _pendingGaplessFft;
    /// <summary>
    /// Runs for the player's whole lifetime, from the constructor until Dispose cancels it.
    /// </summary>
    private Task? _gaplessWorker;

    /// <summary>
    /// ReplayGain metadata parsing support lands in the music domain and repositories.
    /// </summary>
    public bool SupportsReplayGain => true;

    /// <inheritdoc />
    public AudioPlayerState State { get; private set; }

    /// <inheritdoc />
    public float Volume
    {
        get => _volume;
        set
        {
            // For example 1.5 becomes 1.0 and -0.2 becomes 0.0.
            _volume = Math.Clamp(value, 0.0f, 1.0f);
            // The gapless sources read the shared DSP state, so this one assignment reaches the
            // current track and any staged next track.
            if (_gaplessDsp != null) _gaplessDsp.Volume = _volume;

            // Only one of the two branches below applies, depending on whether an AudioFileReader
            // or a wrapped reader is loaded.
            if (_reader != null)
            {
                _reader.Volume = _volume;
            }
            if (_volumeProvider != null)
            {
                _volumeProvider.Volume = _volume;
            }
        }
    }

    /// <inheritdoc />
    public TimeSpan Position
    {
        get
        {
            // Reads under the lock because a load or Stop may be swapping readers on another
            // thread.
            lock (_playbackSync)
            {
                try
                {
                    // The gapless router's active track takes precedence; without a router the
                    // plain reader is used, and with neither the result is zero, as it is when the
                    // reader was disposed mid-read.
                    return _gaplessRouter?.Active.Position
                        ?? ActiveReader?.CurrentTime
                        ?? TimeSpan.Zero;
                }
                catch (ObjectDisposedException) { return TimeSpan.Zero; }
            }
        }
    }

    /// <inheritdoc />
    public TimeSpan Duration
    {
        get
        {
            lock (_playbackSync)
            {
                try
                {
                    // Same precedence as Position: gapless active track first, then the plain
                    // reader, then zero.
                    return _gaplessRouter?.Active.Duration
                        ?? ActiveReader?.TotalTime
                        ?? TimeSpan.Zero;
                }
                catch (ObjectDisposedException) { return TimeSpan.Zero; }
            }
        }
    }

    /// <inheritdoc />
    public bool EqualizerEnabled
    {
        get => _eqEnabled;
        set
        {
            // Stored so a chain built later starts with the same setting.
            _eqEnabled = value;
            if (_gaplessDsp != null) _gaplessDsp.EqualizerEnabled = value;
            if (_equalizer != null) _equalizer.Enabled = value;
        }
    }

    /// <inheritdoc />
    public bool VolumeNormalizationEnabled
    {
        get => _normEnabled;
        set
        {
            // Stored for CreateEqChain and also pushed into the gapless source through
            // UpdateGaplessGain.
            _normEnabled = value;
            UpdateGaplessGain();
            if (_normalizer != null)
                _normalizer.Enabled = value && (!_replayGainEnabled || !_replayGainSelection.HasGain);
        }
    }

    public bool ReplayGainEnabled
    {
        get => _replayGainEnabled;
        // Reaches only the gapless source right away; the ordinary chain's ReplayGain provider
        // takes the flag the next time CreateEqChain runs.
        set { _replayGainEnabled = value; UpdateGaplessGain(); }
    }

    public string ReplayGainMode
    {
        get => _replayGainMode;
        // Changing the mode does not select again; the new mode takes effect at the next
        // SetReplayGainValues call.
        set { _replayGainMode = value ?? "off"; UpdateGaplessGain(); }
    }

    public void SetReplayGainValues(float? trackGainDb, float? trackPeak, float? albumGainDb, float? albumPeak, bool isSequentialAlbumPlay)
    {
        // Only the gain and peak slots are filled; the other five leading fields of the track are
        // null.
        var track = new ReplayGainTrack(null, null, null, null, null, trackGainDb, trackPeak, albumGainDb, albumPeak);
        // The mode and whether this is sequential album play decide which of the track or album
        // values the selection uses.
        _replayGainSelection = ReplayGainPlayback.Select(_replayGainMode, track, isSequentialAlbumPlay);
        // The selection reaches the gapless source right away, and the ordinary chain at its next
        // CreateEqChain.
        UpdateGaplessGain();
    }

    /// <inheritdoc />
    public void SetEqualizerBand(int bandIndex, float gainDb)
    {
        // Indexes outside 0 to 9 are ignored without error.
        if (bandIndex < 0 || bandIndex >= 10) return;
        _eqGains[bandIndex] = gainDb;
        _equalizer?.SetGain(bandIndex, gainDb);
        _gaplessDsp?.SetEqualizerBand(bandIndex, gainDb);
    }

    /// <inheritdoc />
    public void SetEqualizerBands(float[] gains)
    {
        // Extra entries past ten are ignored, and a shorter array leaves the remaining bands as
        // they were; a four-entry array changes bands 0 to 3 only.
        var count = Math.Min(gains.Length, 10);
        for (int i = 0; i < count; i++)
            _eqGains[i] = gains[i];
        // The whole ten-entry array is passed, so the unchanged bands are written again with their
        // current values.
        _equalizer?.SetAllGains(_eqGains);
        for (int i = 0; i < count; i++) _gaplessDsp?.SetEqualizerBand(i, _eqGains[i]);
    }

    /// <inheritdoc />
    public float GetEqualizerBand(int bandIndex)
    {
        // An index outside 0 to 9 reads as 0 dB rather than throwing.
        if (bandIndex < 0 || bandIndex >= 10) return 0;
        return _eqGains[bandIndex];
    }

    // ─────────────────────────── URL / Streaming ────────────────────────

    /// <summary>
    /// Returns true — AudioPlayer supports http:// and https:// stream URLs via MediaFoundationReader.
    /// </summary>
    public bool SupportsUrlPlayback => true;

    /// <summary>
    /// The currently active reader stream (reader/mf/vorbis/flac) — used for position, duration, seek.
    /// </summary>
    private WaveStream? ActiveReader =>
        (WaveStream?)_reader ??
        (WaveStream?)_mfReader ??
        (WaveStream?)_vorbisReader ??
        _flacReader;

    // ─────────────────────────── Events ────────────────────────────

    internal Func<PlaybackTrackRequest, SharedPlaybackDspState, TimeSpan, bool, CancellationToken, Task<PlaybackTrackSource>> TrackSourceFactory { get; set; } = PlaybackTrackSource.CreateAsync;

    /// <summary>
    /// Raised from the position timer's thread, roughly every 250 ms while playing.
    /// </summary>
    public event EventHandler<TimeSpan>? PositionChanged;
    /// <summary>
    /// In gapless mode the worker raises this with PlaybackSequenceEndedEventArgs instead of
    /// EventArgs.Empty.
    /// </summary>
    public event EventHandler? TrackEnded;
    public event EventHandler<PlaybackErrorEventArgs>? PlaybackError;
    /// <summary>
    /// In ordinary mode this is raised straight from the aggregator's callback; in gapless mode the
    /// worker raises it.
    /// </summary>
    public event EventHandler<float[]>? FftDataAvailable;
    // ─────────────────────────── Constructors ────────────────────────────

    public AudioPlayer(IWavePlayerFactory playerFactory, AudioOutputSettings outputSettings, HttpClient? httpClient = null)
    {
        _playerFactory = playerFactory;
        _outputSettings = outputSettings;
        _httpClient = httpClient ?? new HttpClient();
        _ownsHttpClient = httpClient == null;
        // 250 ms gives about four position updates per second.
        _positionTimer = new System.Timers.Timer(250);
        _positionTimer.Elapsed += OnTimerElapsed;
        // The worker starts here and keeps polling every 5 ms even when no gapless session exists.
        _gaplessWorker = Task.Run(GaplessWorkerAsync);
    }

    /// <summary>
    /// Chains to the public constructor and then sets the fallback player factory used instead of
    /// WaveOut.
    /// </summary>
    internal AudioPlayer(IWavePlayerFactory factory, AudioOutputSettings settings, HttpClient httpClient, Func<IWavePlayer> fallbackFactory)
        : this(factory, settings, httpClient) => _fallbackFactory = fallbackFactory;

    /// <inheritdoc />
    public async Task PrepareAsync(string filePath, TimeSpan startPosition, string? fileFormat = null)
    {
        // Stops whatever was playing and invalidates earlier loads before the await, so two
        // overlapping calls cannot both adopt readers.
        var operation = BeginPlaybackOperation();
        PlaybackReaderResources? resources = null;
        PlaybackErrorEventArgs? playbackError = null;

        try
        {
            // The open runs outside the lock so a slow file or network open does not block Stop,
            // Seek or Position.
            resources = await CreatePlaybackReaderAsync(filePath, fileFormat, operation.Cancellation.Token)
                .ConfigureAwait(false);

            lock (_playbackSync)
            {
                // A Stop or newer load during the await makes this attempt stale; returning here
                // leaves resources set, so the finally block disposes them.
                if (!IsCurrentOperation(operation))
                    return;

                AdoptPlaybackReaders(resources);
                resources = null; // Ownership belongs to the player from this point forward.
                _currentFilePath = filePath;

                // Never null here, because the adopted resources always contain exactly one
                // reader.
                var activeReader = ActiveReader!;
                // The start is clamped to the track: a 5-minute start on a 3-minute track becomes
                // 3 minutes, and a negative start becomes zero, which skips the assignment.
                var clampedPosition = TimeSpan.FromTicks(Math.Clamp(startPosition.Ticks, 0, activeReader.TotalTime.Ticks));
                if (clampedPosition > TimeSpan.Zero)
                    activeReader.CurrentTime = clampedPosition;

                // No output player is created; Resume builds one from the prepared reader because
                // _wavePlayer is still null.
                State = AudioPlayerState.Paused;
                // Clearing the field marks the operation finished; a later IsCurrentOperation for
                // it fails on the reference check.
                _pendingPlaybackCancellation = null;
            }
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
            // A newer playback operation won the race. Never restore state/events from a losing attempt.
        }
        catch (Exception ex)
        {
            lock (_playbackSync)
            {
                // Only the current operation may tear down state and report an error; a superseded
                // attempt fails without a trace.
                if (IsCurrentOperation(operation))
                {
                    _pendingPlaybackCancellation = null;
                    CleanupReaders();
                    State = AudioPlayerState.Stopped;
                    playbackError = new PlaybackErrorEventArgs(filePath, ClassifyError(ex), ex);
                }
            }
        }
        finally
        {
            // Disposes the readers only if they were never adopted; after adoption Dispose does
            // nothing.
            resources?.Dispose();
            // The source is disposed under the lock so a completing older load cannot race a newer
            // load's cancellation.
            DisposeCancellation(operation.Cancellation);
        }

        // The event is raised after the lock is released, so handlers do not run while
        // _playbackSync is held.
        if (playbackError != null)
            PlaybackError?.Invoke(this, playbackError);
    }

    /// <inheritdoc />
    public async Task PlayAsync(string filePath, string? fileFormat = null)
    {
        // Same load sequence as PrepareAsync, followed by output device setup and immediate
        // playback.
        var operation = BeginPlaybackOperation();
        PlaybackReaderResources? resources = null;
        PlaybackErrorEventArgs? playbackError = null;

        try
        {
            resources = await CreatePlaybackReaderAsync(filePath, fileFormat, operation.Cancellation.Token)
                .ConfigureAwait(false);

            lock (_playbackSync)
            {
                if (!IsCurrentOperation(operation))
                    return;

                AdoptPlaybackReaders(resources);
                resources = null; // Ownership belongs to the player from this point forward.
                _currentFilePath = filePath;

                // Build EQ pipeline first, then insert SampleAggregator for FFT tapping
                var eqChain = CreateEqChain();
                // The chain runs decoder, equalizer, ReplayGain, normalizer and then this
                // aggregator, which computes the FFT from the samples passing through to the
                // device.
                _aggregator = new SampleAggregator(eqChain);
                _aggregator.FftCalculated += OnFftCalculated;

                _wavePlayer = _playerFactory.Create();
                _wavePlayer.PlaybackStopped += OnPlaybackStopped;
                ISampleProvider playbackSource = _aggregator;
                // With more than two output channels the stereo signal is upmixed before it
                // reaches the device.
                if (_outputSettings.Channels > 2)
                    playbackSource = new MultichannelUpmixProvider(_aggregator, _outputSettings.Channels);
                try
                {
                    // If Init on the primary device throws, the catch block rebuilds everything on
                    // the fallback player.
                    _wavePlayer.Init(playbackSource);
                }
                catch (Exception wasapiEx)
                {
                    // The handler is detached before disposal so the failed player can never
                    // report a stop.
                    _wavePlayer.PlaybackStopped -= OnPlaybackStopped;
                    _wavePlayer.Dispose();
                    _wavePlayer = CreateFallbackWaveOut();
                    _wavePlayer.PlaybackStopped += OnPlaybackStopped;
                    // The reader goes back to byte zero so the fallback device starts at the
                    // beginning of the track.
                    ResetReaderPosition();
                    // A fresh chain replaces the equalizer, ReplayGain and normalizer fields, and
                    // the fallback is initialized with the aggregator directly, without the upmix
                    // stage.
                    var wasapiEqChain = CreateEqChain();
                    _aggregator = new SampleAggregator(wasapiEqChain);
                    _aggregator.FftCalculated += OnFftCalculated;
                    _wavePlayer.Init(_aggregator);
                }
                // Playback, the Playing state and position reporting all start together under the
                // lock.
                _wavePlayer.Play();
                State = AudioPlayerState.Playing;
                _positionTimer.Start();
                _pendingPlaybackCancellation = null;
            }
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
            // A newer playback operation won the race. Never restore state/events from a losing attempt.
        }
        catch (Exception ex)
        {
            lock (_playbackSync)
            {
                if (IsCurrentOperation(operation))
                {
                    _pendingPlaybackCancellation = null;
                    // The readers and any partly built player are released so a failed start
                    // leaves the player fully stopped.
                    CleanupReaders();
                    TearDownWavePlayer();
                    State = AudioPlayerState.Stopped;
                    playbackError = new PlaybackErrorEventArgs(filePath, ClassifyError(ex), ex);
                }
            }
        }
        finally
        {
            resources?.Dispose();
            DisposeCancellation(operation.Cancellation);
        }

        if (playbackError != null)
            PlaybackError?.Invoke(this, playbackError);
    }

    /// <inheritdoc />
    public async Task PlayFromPositionAsync(string filePath, TimeSpan startPosition, string? fileFormat = null)
    {
        // Same as PlayAsync, except that the reader is moved to the clamped start position before
        // output starts.
        var operation = BeginPlaybackOperation();
        PlaybackReaderResources? resources = null;
        PlaybackErrorEventArgs? playbackError = null;

        try
        {
            resources = await CreatePlaybackReaderAsync(filePath, fileFormat, operation.Cancellation.Token)
                .ConfigureAwait(false);

            lock (_playbackSync)
            {
                if (!IsCurrentOperation(operation))
                    return;

                AdoptPlaybackReaders(resources);
                resources = null; // Ownership belongs to the player from this point forward.
                _currentFilePath = filePath;

                // Never null, because the adopted resources always hold one reader.
                var activeReader = ActiveReader!;
                // A start past the end becomes the total time, and a negative start becomes zero
                // and skips the seek.
                var clampedPosition = TimeSpan.FromTicks(Math.Clamp(startPosition.Ticks, 0, activeReader.TotalTime.Ticks));
                if (clampedPosition > TimeSpan.Zero)
                {
                    activeReader.CurrentTime = clampedPosition;
                }

                var eqChain = CreateEqChain();
                _aggregator = new SampleAggregator(eqChain);
                _aggregator.FftCalculated += OnFftCalculated;

                _wavePlayer = _playerFactory.Create();
                _wavePlayer.PlaybackStopped += OnPlaybackStopped;
                ISampleProvider playbackSource = _aggregator;
                if (_outputSettings.Channels > 2)
                    playbackSource = new MultichannelUpmixProvider(_aggregator, _outputSettings.Channels);
                try
                {
                    _wavePlayer.Init(playbackSource);
                }
                catch (Exception wasapiEx)
                {
                    _wavePlayer.PlaybackStopped -= OnPlaybackStopped;
                    _wavePlayer.Dispose();
                    _wavePlayer = CreateFallbackWaveOut();
                    _wavePlayer.PlaybackStopped += OnPlaybackStopped;
                    // The fallback restores the requested start rather than rewinding to zero as
                    // PlayAsync does.
                    activeReader.CurrentTime = clampedPosition;
                    var wasapiEqChain = CreateEqChain();
                    _aggregator = new SampleAggregator(wasapiEqChain);
                    _aggregator.FftCalculated += OnFftCalculated;
                    _wavePlayer.Init(_aggregator);
                }
                _wavePlayer.Play();
                State = AudioPlayerState.Playing;
                _positionTimer.Start();
                _pendingPlaybackCancellation = null;
            }
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
            // A newer playback operation won the race. Never restore state/events from a losing attempt.
        }
        catch (Exception ex)
        {
            lock (_playbackSync)
            {
                if (IsCurrentOperation(operation))
                {
                    _pendingPlaybackCancellation = null;
                    CleanupReaders();
                    TearDownWavePlayer();
                    State = AudioPlayerState.Stopped;
                    playbackError = new PlaybackErrorEventArgs(filePath, ClassifyError(ex), ex);
                }
            }
        }
        finally
        {
            resources?.Dispose();
            DisposeCancellation(operation.Cancellation);
        }

        if (playbackError != null)
            PlaybackError?.Invoke(this, playbackError);
    }

    /// <inheritdoc />
    public void Pause()
    {
        // Gapless sessions are handled separately; PauseGapless returns true whenever a router
        // exists, even when it changed nothing.
        if (PauseGapless()) return;
        if (State != AudioPlayerState.Playing) return;
        _positionTimer.Stop();

        // In exclusive mode the device is released instead of paused, so the reader position is
        // saved first and reapplied after teardown.
        if (_outputSettings.Exclusive)
        {
            _exclusivePausePosition = ActiveReader?.CurrentTime;
            TearDownWavePlayer();

            var readerToPause = ActiveReader;
            if (readerToPause != null && _exclusivePausePosition.HasValue)
            {
                readerToPause.CurrentTime = _exclusivePausePosition.Value;
            }
        }
        else
        {
            // In shared mode the device is simply paused and keeps its buffers.
            _wavePlayer?.Pause();
        }

        State = AudioPlayerState.Paused;
    }

    /// <inheritdoc />
    public void Resume()
    {
        // ResumeGapless returns true whenever a router exists, so the ordinary path below never
        // runs for gapless sessions.
        if (ResumeGapless()) return;
        if (State != AudioPlayerState.Paused) return;

        // A null player with a loaded reader means an exclusive pause or PrepareAsync released the
        // output; it is rebuilt at the reader's current position.
        if (_wavePlayer == null && ActiveReader != null)
        {
            ReinitializeWavePlayer();
        }

        _wavePlayer?.Play();
        State = AudioPlayerState.Playing;
        _positionTimer.Start();
    }

    /// <inheritdoc />
    public void Stop()
    {
        lock (_playbackSync)
        {
            // Any load awaiting its reader sees a changed id in IsCurrentOperation and discards
            // its result.
            _playbackOperationId++; // Invalidate loads started before this user action.
            var pending = _pendingPlaybackCancellation;
            _pendingPlaybackCancellation = null;
            // State is torn down before the pending load is cancelled, all inside the lock.
            StopCore();
            CancelSafely(pending);
        }
    }

    /// <summary>
    /// Swallows the ObjectDisposedException raised when the source was already disposed by a load
    /// that finished first.
    /// </summary>
    private void CancelSafely(CancellationTokenSource? cts)
    {
        // A racing synchronous completion may dispose the CTS first. Join on Cancel() loses.
        try { cts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private void DisposeCancellation(CancellationTokenSource cts)
    {
        // Serialize with operation replacement so an older completion cannot cancel a newer CTS.
        lock (_playbackSync) cts.Dispose();
    }

    /// <summary>
    /// The order matters: the timer stops first, the output device is stopped before the readers it
    /// pulls from are disposed, and the gapless router is dropped along the way.
    /// </summary>
    private void StopCore()
    {
        _positionTimer.Stop();
        TearDownWavePlayer();
        StopGaplessCore();
        CleanupReaders();
        // A new load starts from its own position, not from an earlier exclusive pause.
        _exclusivePausePosition = null;
        _currentFilePath = null;
        State = AudioPlayerState.Stopped;
    }

    /// <summary>
    /// Stops current playback, bumps the generation and installs a new cancellation source, all in
    /// one locked step, so the returned operation is the only one that can pass IsCurrentOperation.
    /// </summary>
    private PlaybackOperation BeginPlaybackOperation()
    {
        PlaybackOperation operation;
        lock (_playbackSync)
        {
            _playbackOperationId++;
            var pending = _pendingPlaybackCancellation;
            // Stop all remote state before awaiting the next load. This cancels and disables any
            // currently installed source before the source thread or renderer can consume it.
            StopCore();
            // The previous load is cancelled only after StopCore, so it cannot adopt readers in
            // between.
            CancelSafely(pending);
            var cts = new CancellationTokenSource();
            _pendingPlaybackCancellation = cts;
            operation = new PlaybackOperation(_playbackOperationId, cts);
        }
        return operation;
    }

    /// <summary>
    /// All three checks must hold: the id matches, the pending source is the same object and it is
    /// not cancelled; load A with id 5 fails once Stop raises the id to 6.
    /// </summary>
    private bool IsCurrentOperation(PlaybackOperation operation)
    {
        return operation.Id == _playbackOperationId
               && ReferenceEquals(operation.Cancellation, _pendingPlaybackCancellation)
               && !operation.Cancellation.IsCancellationRequested;
    }

    /// <summary>
    /// Safe to call with nothing built; each part is checked for null on its own.
    /// </summary>
    private void TearDownWavePlayer()
    {
        if (_wavePlayer != null)
        {
            // The handler is detached before Stop, so a deliberate teardown raises no TrackEnded.
            _wavePlayer.PlaybackStopped -= OnPlaybackStopped;
            _wavePlayer.Stop();
            _wavePlayer.Dispose();
            _wavePlayer = null;
        }
        if (_aggregator != null)
        {
            _aggregator.FftCalculated -= OnFftCalculated;
            // Only the aggregator is dropped; the equalizer chain fields stay until the next
            // CreateEqChain or CleanupReaders.
            _aggregator = null;
        }
    }

    private void ReinitializeWavePlayer()
    {
        // Captured before Init so the fallback path can put the reader back where it was.
        var currentTime = ActiveReader?.CurrentTime ?? TimeSpan.Zero;

        var eqChain = CreateEqChain();
        _aggregator = new SampleAggregator(eqChain);
        _aggregator.FftCalculated += OnFftCalculated;

        // Same routing as the play methods: upmix only for outputs with more than two channels.
        ISampleProvider playbackSource = _aggregator;
        if (_outputSettings.Channels > 2)
            playbackSource = new MultichannelUpmixProvider(_aggregator, _outputSettings.Channels);

        try
        {
            _wavePlayer = _playerFactory.Create();
            _wavePlayer.PlaybackStopped += OnPlaybackStopped;
            _wavePlayer.Init(playbackSource);
        }
        catch
        {
            // If Create itself threw, no new player exists to detach or dispose.
            if (_wavePlayer != null)
            {
                _wavePlayer.PlaybackStopped -= OnPlaybackStopped;
                _wavePlayer.Dispose();
            }
            var readerAvailable = ActiveReader;
            if (readerAvailable != null)
            {
                readerAvailable.CurrentTime = currentTime;
            }

            // The failed chain's aggregator is unhooked before a fresh chain and aggregator
            // replace it.
            _aggregator!.FftCalculated -= OnFftCalculated;
            _aggregator = new SampleAggregator(CreateEqChain());
            _aggregator.FftCalculated += OnFftCalculated;

            // The fallback gets the aggregator without the upmix stage, as in the play methods.
            _wavePlayer = CreateFallbackWaveOut();
            _wavePlayer.PlaybackStopped += OnPlaybackStopped;
            _wavePlayer.Init(_aggregator);
        }
    }

    /// <inheritdoc />
    public void Seek(TimeSpan position)
    {
        // The whole seek runs under the lock, so it cannot overlap a load adopting new readers.
        lock (_playbackSync)
        {
            // In gapless mode the router handles the seek and the plain reader below is never
            // touched.
            if (SeekGapless(position)) return;
            var activeReader = ActiveReader;
            if (activeReader == null) return;

            try
            {
                // The target is clamped to the track, so seeking past the end lands at the total
                // time.
                var clampedPosition = TimeSpan.FromTicks(Math.Clamp(position.Ticks, 0, activeReader.TotalTime.Ticks));
                activeReader.CurrentTime = clampedPosition;
            }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// In gapless mode only the newest spectrum is kept for the worker, and any that has not been
    /// delivered yet is replaced; otherwise the event is raised straight from the aggregator's
    /// callback.
    /// </summary>
    private void OnFftCalculated(object? sender, float[] spectrum)
    {
        if (_gaplessRouter != null)
        {
            Interlocked.Exchange(ref _pendingGaplessFft, spectrum);
        }
        else
        {
            FftDataAvailable?.Invoke(this, spectrum);
        }
    }

    /// <summary>
    /// The position is read under the lock but reported outside it; nothing is raised when there is
    /// no reader or it was disposed mid-read.
    /// </summary>
    private void OnTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        TimeSpan? position = null;
        lock (_playbackSync)
        {
            try { position = _gaplessRouter == null ? ActiveReader?.CurrentTime : _gaplessRouter.Active.Position; }
            catch (ObjectDisposedException) { }
        }
        if (position.HasValue) PositionChanged?.Invoke(this, position.Value);
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // Stops from players that are no longer current are ignored; a null sender is still
        // handled.
        if (sender != null && sender != _wavePlayer) return;
        // In gapless mode the stop is queued for the worker and the events below are not raised
        // here.
        if (QueueGaplessTerminal(e)) return;
        _positionTimer.Stop();

        // A stop carrying an exception is reported as PlaybackError, and a clean stop as
        // TrackEnded; both leave the state Stopped.
        if (e.Exception != null)
        {
            // "unknown" stands in for the path when nothing is loaded.
            var filePath = _currentFilePath ?? "unknown";
            State = AudioPlayerState.Stopped;
            PlaybackError?.Invoke(this, new PlaybackErrorEventArgs(filePath, ClassifyError(e.Exception), e.Exception));
        }
        else
        {
            State = AudioPlayerState.Stopped;
            TrackEnded?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Chooses the decoder: for local paths the extension picks Vorbis, FLAC or AudioFileReader;
    /// for HTTP(S) the format picks a buffered remote FLAC reader or MediaFoundationReader. The
    /// token is checked only between steps, not inside the reader constructors.
    /// </summary>
    private async Task<PlaybackReaderResources> CreatePlaybackReaderAsync(string filePath, string? fileFormat, CancellationToken cancellationToken)
    {
        if (!IsHttpUrl(filePath))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The extension test ignores case, so a path ending in .OGG also goes to the Vorbis
            // reader.
            if (filePath.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
            {
                var vorbisReader = new VorbisWaveReader(filePath);
                return new PlaybackReaderResources
                {
                    VorbisReader = vorbisReader,
                    VolumeProvider = new VolumeSampleProvider(vorbisReader.ToSampleProvider()) { Volume = _volume }
                };
            }

            if (filePath.EndsWith(".flac", StringComparison.OrdinalIgnoreCase))
            {
                var flacReader = new global::NAudio.Flac.FlacReader(FlacStreamHelper.OpenFlacStream(filePath));
                return new PlaybackReaderResources
                {
                    FlacReader = flacReader,
                    VolumeProvider = new VolumeSampleProvider(flacReader.ToSampleProvider()) { Volume = _volume }
                };
            }

            // AudioFileReader applies volume itself and is its own sample provider, so it gets no
            // VolumeSampleProvider.
            var reader = new AudioFileReader(filePath) { Volume = _volume };
            try
            {
                await WarmUpReaderAsync(reader, cancellationToken).ConfigureAwait(false);
                return new PlaybackReaderResources { Reader = reader };
            }
            catch
            {
                // The reader is disposed when the warm-up throws or is cancelled, because the
                // caller never received it.
                reader.Dispose();
                throw;
            }
        }

        // An explicit format wins over the URL; "audio/x-flac" normalizes to "flac", and without a
        // format a path ending in /song.FLAC gives "flac".
        var format = NormalizeFormat(fileFormat) ?? ExtractFormatFromUrl(filePath);
        if (string.Equals(format, "flac", StringComparison.OrdinalIgnoreCase))
        {
            var remoteFlac = await BufferingRemoteStream.CreateAsync(_httpClient, new Uri(filePath), cancellationToken).ConfigureAwait(false);

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An ID3v2 tag in front of the FLAC data is skipped before FlacReader reads the
                // stream header.
                FlacStreamHelper.SkipId3v2IfPresent(remoteFlac);

                var flacReader = new global::NAudio.Flac.FlacReader(remoteFlac);
                return new PlaybackReaderResources
                {
                    FlacReader = flacReader,
                    VolumeProvider = new VolumeSampleProvider(flacReader.ToSampleProvider()) { Volume = _volume }
                };
            }
            catch
            {
                // The remote stream is disposed here because FlacReader was never built to own it.
                remoteFlac.Dispose();
                throw;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Every remote format other than FLAC is opened by Media Foundation straight from the URL.
        var mfReader = new MediaFoundationReader(filePath);

        return new PlaybackReaderResources
        {
            MediaFoundationReader = mfReader,
            VolumeProvider = new VolumeSampleProvider(mfReader.ToSampleProvider()) { Volume = _volume }
        };
    }

    /// <summary>
    /// Copies every reader field, including nulls, then releases ownership so the finally block's
    /// Dispose does nothing.
    /// </summary>
    private void AdoptPlaybackReaders(PlaybackReaderResources resources)
    {
        _reader = resources.Reader;
        _mfReader = resources.MediaFoundationReader;
        _vorbisReader = resources.VorbisReader;
        _flacReader = resources.FlacReader;
        _volumeProvider = resources.VolumeProvider;
        resources.ReleaseOwnership();
    }

    /// <summary>
    /// Returns true for http:// and https:// URLs; false for local filesystem paths.
    /// </summary>
    private static bool IsHttpUrl(string filePath) =>
        filePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        filePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps server API file formats to AudioPlayer decode format keys.
    /// </summary>
    private static string? NormalizeFormat(string? fileFormat)
    {
        // Null, empty and blank formats give null, which lets the caller fall back to the URL
        // extension.
        if (string.IsNullOrWhiteSpace(fileFormat))
        {
            return null;
        }

        // After trimming, lowercasing and dropping one leading dot, ".MP3" becomes "mp3".
        var normalized = fileFormat.Trim().ToLowerInvariant();
        if (normalized.StartsWith('.'))
        {
            normalized = normalized[1..];
        }

        // A MIME type is reduced to its subtype: "audio/mpeg" gives "mp3", "audio/x-flac" gives
        // "flac", and "audio/wav" passes through as "wav".
        var slashIndex = normalized.IndexOf('/');
        if (slashIndex >= 0)
        {
            var category = normalized[(slashIndex + 1)..];
            if (category.StartsWith("x-", StringComparison.Ordinal))
            {
                category = category[2..];
            }

            return category switch
            {
                "mpeg" or "mp3" => "mp3",
                "flac" => "flac",
                "vorbis" or "ogg" => "ogg",
                "aac" or "m4a" or "mp4" => "m4a",
                _ => category,
            };
        }

        // Plain extensions come back as they are after the trim, lowercase and dot steps.
        return normalized;
    }

    /// <summary>
    /// Guesses the file format from the last path segment of an HTTP(S) URL.
    /// </summary>
    private static string? ExtractFormatFromUrl(string url)
    {
        // Strings that are not absolute URIs give null.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // AbsolutePath leaves out the query string, so parameters after "?" never affect the
        // extension.
        var path = uri.AbsolutePath;
        var lastDot = path.LastIndexOf('.');
        // A path with no dot or ending in a dot gives no format.
        if (lastDot < 0 || lastDot == path.Length - 1)
        {
            return null;
        }

        return path[(lastDot + 1)..].ToLowerInvariant();
    }

    /// <summary>
    /// Forces NAudio to read and buffer data early for local files.
    /// </summary>
    private static Task WarmUpReaderAsync(AudioFileReader reader, CancellationToken cancellationToken)
    {
        // Reads exactly one sample frame, one float per channel, on a pool thread, then restores
        // the position even when the read throws.
        var channels = reader.WaveFormat.Channels;
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var buffer = new float[channels];
            var originalPosition = reader.Position;
            try
            {
                reader.Read(buffer.AsSpan());
            }
            finally
            {
                reader.Position = originalPosition;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Wrapped readers feed through their volume provider, while AudioFileReader is used directly.
    /// </summary>
    private ISampleProvider CreateSampleSource()
    {
        if (_vorbisReader != null || _flacReader != null || _mfReader != null)
            return _volumeProvider!;
        return _reader!;
    }

    /// <summary>
    /// Each call builds new providers and replaces the fields, copying the stored EQ gains, the
    /// enable flags and the ReplayGain selection into them.
    /// </summary>
    private ISampleProvider CreateEqChain()
    {
        var source = CreateSampleSource();
        _equalizer = new EqualizerSampleProvider(source, EqualizerSettings.StandardFrequencies);
        _equalizer.SetAllGains(_eqGains);
        _equalizer.Enabled = _eqEnabled;
        _replayGain = new ReplayGainSampleProvider(_equalizer);
        // The third argument to SetGain is always 0 here.
        _replayGain.SetGain(_replayGainSelection.GainDb, _replayGainSelection.Peak, 0f);
        _replayGain.Enabled = _replayGainEnabled;
        _normalizer = new VolumeNormalizationSampleProvider(_replayGain);
        // Same rule as the VolumeNormalizationEnabled setter: ReplayGain with a gain switches
        // normalization off.
        _normalizer.Enabled = _normEnabled && (!_replayGainEnabled || !_replayGainSelection.HasGain);
        return _normalizer;
    }

    /// <summary>
    /// Rewinds whichever reader is loaded to byte zero.
    /// </summary>
    private void ResetReaderPosition()
    {
        if (_reader != null) _reader.Position = 0;
        if (_mfReader != null) _mfReader.Position = 0;
        if (_vorbisReader != null) _vorbisReader.Position = 0;
        if (_flacReader != null) _flacReader.Position = 0;
    }

    /// <summary>
    /// Disposes the loaded reader and drops every chain provider, so later setters change only the
    /// stored values.
    /// </summary>
    private void CleanupReaders()
    {
        if (_reader != null) { _reader.Dispose(); _reader = null; }
        if (_mfReader != null) { _mfReader.Dispose(); _mfReader = null; }
        if (_vorbisReader != null) { _vorbisReader.Dispose(); _vorbisReader = null; }
        if (_flacReader != null) { _flacReader.Dispose(); _flacReader = null; }
        _volumeProvider = null;
        _equalizer = null;
        _replayGain = null;
        _normalizer = null;
    }

    /// <summary>
    /// Each buffer gets the desired latency split evenly with integer division; 300 ms over 3
    /// buffers gives 100 ms each.
    /// </summary>
    private IWavePlayer CreateFallbackWaveOut()
    {
        var player = _fallbackFactory?.Invoke() ?? new WaveOut
        {
            BufferMilliseconds = _outputSettings.DesiredLatency / _outputSettings.NumberOfBuffers,
            NumberOfBuffers = _outputSettings.NumberOfBuffers,
        };
        return player;
    }

    /// <summary>
    /// The first matching arm wins, so type checks come before message checks: a
    /// FileNotFoundException whose message says "corrupt" is still "FileNotFound". All message
    /// matches ignore case.
    /// </summary>
    private static string ClassifyError(Exception ex)
    {
        return ex switch
        {
            FileNotFoundException or DirectoryNotFoundException => "FileNotFound",
            UnauthorizedAccessException => "AccessDenied",
            InvalidOperationException when ex.Message.Contains("codec", StringComparison.OrdinalIgnoreCase) => "UnsupportedFormat",
            _ when ex.Message.Contains("not supported", StringComparison.OrdinalIgnoreCase) => "UnsupportedFormat",
            _ when ex.Message.Contains("MF_E_", StringComparison.OrdinalIgnoreCase) => "UnsupportedFormat",
            _ when ex.Message.Contains("Media Foundation", StringComparison.OrdinalIgnoreCase) => "UnsupportedFormat",
            _ when ex.Message.Contains("0xC00D", StringComparison.OrdinalIgnoreCase) => "UnsupportedFormat",
            _ when ex.Message.Contains("corrupt", StringComparison.OrdinalIgnoreCase) => "CorruptFile",
            _ => "PlaybackFailed",
        };
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Later calls return at once.
        if (_disposed) return;
        // Stop tears down playback and cancels any in-flight load before the worker is cancelled.
        Stop();
        _gaplessWorkerCancellation.Cancel();
        // The worker's cancellation source is disposed only after the worker task ends, because
        // the loop still reads its token.
        _gaplessWorker?.ContinueWith(_ => _gaplessWorkerCancellation.Dispose(), TaskScheduler.Default);

        _positionTimer.Dispose();
        if (_ownsHttpClient)
            _httpClient.Dispose();

        _disposed = true;
    }

    /// <summary>
    /// Raised by the worker or SynchronizeTransitionsAsync when the router reports a move to the
    /// staged track.
    /// </summary>
    public event EventHandler<PlaybackTransitionEventArgs>? TrackTransitioned;

    public async Task StartSequenceAsync(PlaybackTrackRequest current, TimeSpan position, bool prepare, CancellationToken cancellationToken = default)
    {
        // Calling this after Dispose throws rather than failing quietly.
        if (_disposed) throw new ObjectDisposedException(nameof(AudioPlayer));
        // Preserve the ordinary NAudio renderer for compressed/network input.
        if (!PlaybackTrackSource.IsEligible(current))
        {
            // Ineligible tracks use the ordinary path; the gain settings are stored first so the
            // CreateEqChain run by the play method picks them up.
            _replayGainSelection = current.Gain;
            _replayGainEnabled = current.ReplayGainEnabled;
            _normEnabled = current.NormalizationRequested;
            if (prepare) await PrepareAsync(current.Track.FilePath, position, current.Track.FileFormat).ConfigureAwait(false);
            else await PlayFromPositionAsync(current.Track.FilePath, position, current.Track.FileFormat).ConfigureAwait(false);
            return;
        }
        // From here on the same generation rules as the ordinary loads apply.
        var operation = BeginPlaybackOperation();
        PlaybackTrackSource? source = null;
        PlaybackErrorEventArgs? error = null;
        // The load stops when either the caller cancels or a newer operation cancels this one.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(operation.Cancellation.Token, cancellationToken);
        try
        {
            // Seeded from the stored volume and EQ; the same object is later handed to
            // PrepareNextAsync so the current and next tracks share one DSP state.
            var shared = new SharedPlaybackDspState { Volume = _volume, EqualizerEnabled = _eqEnabled };
            for (var band = 0; band < _eqGains.Length; band++) shared.SetEqualizerBand(band, _eqGains[band]);
            // Built outside the lock; the boolean argument is true here as in PrepareNextAsync.
            source = await TrackSourceFactory(current, shared, position, true, linked.Token).ConfigureAwait(false);
            lock (_playbackSync)
            {
                // A stale, cancelled or disposed result returns early while source is still set,
                // so the finally block disposes it.
                if (!IsCurrentOperation(operation) || linked.IsCancellationRequested || _disposed) return;
                _gaplessDsp = shared;
                // The router now owns the source; clearing the local keeps the finally block from
                // disposing it.
                _gaplessRouter = new GaplessSampleRouter(source);
                source = null;
                // Cleared so the first stop of this new session can be queued.
                _terminalQueued = 0;
                _currentFilePath = current.Track.FilePath;
                _replayGainSelection = current.Gain;
                _replayGainEnabled = current.ReplayGainEnabled;
                _normEnabled = current.NormalizationRequested;
                if (!prepare)
                {
                    // In prepare mode no output player is built; ResumeGapless creates one later.
                    InitializeGaplessWavePlayer();
                    _wavePlayer!.Play();
                    _positionTimer.Start();
                }
                State = prepare ? AudioPlayerState.Paused : AudioPlayerState.Playing;
                _pendingPlaybackCancellation = null;
            }
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested) { }
        catch (Exception exception)
        {
            lock (_playbackSync)
            {
                if (IsCurrentOperation(operation))
                {
                    // A failed sequence start leaves the player fully stopped, including any
                    // partly installed gapless state.
                    StopCore();
                    _pendingPlaybackCancellation = null;
                    error = new PlaybackErrorEventArgs(current.Track.FilePath, ClassifyError(exception), exception);
                }
            }
        }
        finally
        {
            source?.Dispose();
            DisposeCancellation(operation.Cancellation);
        }
        // Each handler runs in its own try block, so one throwing subscriber does not stop the
        // rest.
        if (error != null) NotifyHandlers(PlaybackError, error);
    }

    public async Task<GaplessPreloadResult> PrepareNextAsync(Guid currentToken, PlaybackTrackRequest next, PlaybackTransitionLease lease, CancellationToken cancellationToken = default)
    {
        GaplessSampleRouter router;
        SharedPlaybackDspState shared;
        CancellationTokenSource cancellation;
        long version, generation;
        lock (_playbackSync)
        {
            // Returns Cancelled when disposed, when no gapless session exists, when the current
            // track has already changed or when the lease is no longer valid.
            if (_disposed || _gaplessRouter == null || _gaplessDsp == null || _gaplessRouter.Active.Request.Token != currentToken || !lease.IsValid)
                return GaplessPreloadResult.Cancelled;
            // A repeated call with the pending lease does not load again; it only reports whether
            // that track is already staged.
            if (ReferenceEquals(lease, _pendingNextLease))
                return _gaplessRouter.HasStaged(lease, next.Token) ? GaplessPreloadResult.Ready : GaplessPreloadResult.Cancelled;
            // Any other pending preload is cancelled and its lease revoked; this also bumps
            // _nextVersion before it is captured below.
            InvalidateNextCore();
            if (!PlaybackTrackSource.IsEligible(next))
                return GaplessPreloadResult.Ineligible;
            router = _gaplessRouter;
            shared = _gaplessDsp;
            // A track from a different sequence is never staged behind the current one.
            if (router.Active.Request.SequenceId != next.SequenceId) return GaplessPreloadResult.Cancelled;
            // Stored so InvalidateNextCore can cancel this load from another thread.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _pendingNextCancellation = cancellation;
            _pendingNextLease = lease;
            // Snapshots of the version and generation let the code after the await detect any
            // invalidation, stop, seek or reload.
            version = _nextVersion;
            generation = _playbackOperationId;
        }
        PlaybackTrackSource? source = null;
        try
        {
            // Only one next track loads at a time, and the wait itself can be cancelled.
            await _nextLoadGate.WaitAsync(cancellation.Token).ConfigureAwait(false);
            // The next track is opened at its start and shares the current track's DSP state.
            try { source = await TrackSourceFactory(next, shared, TimeSpan.Zero, true, cancellation.Token).ConfigureAwait(false); }
            finally { _nextLoadGate.Release(); }
            lock (_playbackSync)
            {
                // Everything is checked again after the await; any change in session, generation,
                // version, current track or lease discards the source as Cancelled.
                if (_disposed || cancellation.IsCancellationRequested || version != _nextVersion ||
                    generation != _playbackOperationId || !ReferenceEquals(router, _gaplessRouter) ||
                    router.Active.Request.Token != currentToken || !lease.IsValid)
                {
                    return GaplessPreloadResult.Cancelled;
                }
                // A rejection by the router is reported as Ineligible, and the finally block
                // disposes the source.
                if (!router.StageNext(source, lease)) return GaplessPreloadResult.Ineligible;
                source = null; // ownership transferred
                // StageNext can succeed while the router has already run out of audio or the lease
                // was revoked meanwhile; both report Cancelled so the caller falls back to an
                // ordinary start.
                return router.IsExhausted || !lease.IsValid ? GaplessPreloadResult.Cancelled : GaplessPreloadResult.Ready;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return GaplessPreloadResult.Cancelled; }
        catch (NotSupportedException) { return GaplessPreloadResult.Ineligible; }
        catch { return GaplessPreloadResult.Failed; }
        finally
        {
            // Disposes a source that was loaded but never staged.
            source?.Dispose();
            // The field is cleared only if it still points at this load's source, and disposal
            // happens under the same lock so InvalidateNextCore never sees a disposed source.
            lock (_playbackSync) { if (ReferenceEquals(_pendingNextCancellation, cancellation)) _pendingNextCancellation = null; cancellation.Dispose(); }
        }
    }

    /// <summary>
    /// Public entry for dropping any staged or loading next track.
    /// </summary>
    public void InvalidateNext() { lock (_playbackSync) { InvalidateNextCore(); } }
    private void InvalidateNextCore()
    {
        // Bumps the version, cancels the in-flight load, revokes its lease and tells the router to
        // drop any staged track.
        _nextVersion++; CancelSafely(_pendingNextCancellation); _pendingNextCancellation = null; _pendingNextLease?.Revoke(); _pendingNextLease = null; _gaplessRouter?.InvalidateNext();
    }
    /// <summary>
    /// Clears the router fields and any pending spectrum before disposing the router, so other
    /// threads see no router.
    /// </summary>
    private void StopGaplessCore()
    {
        InvalidateNextCore();
        var router = _gaplessRouter; _gaplessRouter = null; _gaplessDsp = null; Interlocked.Exchange(ref _pendingGaplessFft, null);
        router?.Dispose();
    }

    /// <summary>
    /// The aggregator sits directly on the router, whose sources apply their own DSP; each
    /// MakeSource call builds a new aggregator.
    /// </summary>
    private void InitializeGaplessWavePlayer()
    {
        var router = _gaplessRouter!;
        ISampleProvider MakeSource(bool upmix)
        {
            _aggregator = new SampleAggregator(router);
            _aggregator.FftCalculated += OnFftCalculated;
            return upmix && _outputSettings.Channels > 2 ? new MultichannelUpmixProvider(_aggregator, _outputSettings.Channels) : _aggregator;
        }
        // Keep recovery state synchronous with the decision to enter a gapless wave session. After a
        // throwing Init, dispose that SDK object before creating/initializing its replacement.
        var position = router.Active.Position;
        // A staged next track is dropped whenever a new output session starts.
        InvalidateNextCore();
        _wavePlayer = _playerFactory.Create();
        _wavePlayer.PlaybackStopped += OnPlaybackStopped;
        try { _wavePlayer.Init(MakeSource(true)); }
        catch
        {
            _wavePlayer.PlaybackStopped -= OnPlaybackStopped;
            _wavePlayer.Dispose();
            // The failed aggregator is unhooked, the router goes back to the captured position and
            // the fallback gets a new aggregator without the upmix stage.
            _aggregator!.FftCalculated -= OnFftCalculated;
            router.Reposition(position);
            _wavePlayer = CreateFallbackWaveOut();
            _wavePlayer.PlaybackStopped += OnPlaybackStopped;
            _wavePlayer.Init(MakeSource(false));
        }
    }
    private bool PauseGapless()
    {
        lock (_playbackSync)
        {
            // Without a router the ordinary Pause runs; with one it never does.
            if (_gaplessRouter == null) return false;
            if (State != AudioPlayerState.Playing) return true;
            _positionTimer.Stop();
            if (_outputSettings.Exclusive)
            {
                // Exclusive mode releases the device and moves the router back to the captured
                // position; the generation bump makes queued stops and in-flight preloads from
                // before this point stale.
                InvalidateNextCore();
                TearDownWavePlayer();
                var p = _gaplessRouter.Active.Position;
                _playbackOperationId++;
                _gaplessRouter.Reposition(p);
                // Cleared so a stop from the next output session can be queued.
                _terminalQueued = 0;
            }
            else _wavePlayer?.Pause();
            State = AudioPlayerState.Paused;
            return true;
        }
    }
    private bool ResumeGapless()
    {
        lock (_playbackSync)
        {
            // Returns false only without a router; a router in any state other than Paused leaves
            // things unchanged.
            if (_gaplessRouter == null) return false;
            if (State != AudioPlayerState.Paused) return true;
            // A null player means an exclusive pause or a prepared start; the output is rebuilt at
            // the router's position.
            if (_wavePlayer == null) InitializeGaplessWavePlayer();
            _wavePlayer!.Play();
            State = AudioPlayerState.Playing;
            _positionTimer.Start();
            return true;
        }
    }
    /// <summary>
    /// Called from Seek under _playbackSync; every seek drops the staged track, releases the output
    /// and repositions the router.
    /// </summary>
    private bool SeekGapless(TimeSpan position)
    {
        if (_gaplessRouter == null) return false;
        var playing = State == AudioPlayerState.Playing;
        InvalidateNextCore();
        TearDownWavePlayer();
        // The generation bump makes stops queued by the old output session stale for the worker.
        _playbackOperationId++;
        _gaplessRouter.Reposition(position);
        _terminalQueued = 0;
        // A paused or stopped session stays without an output player until ResumeGapless.
        if (playing) { InitializeGaplessWavePlayer(); _wavePlayer!.Play(); }
        // Any state other than Playing ends as Paused, including Stopped after a sequence ended
        // while its router was still installed.
        State = playing ? AudioPlayerState.Playing : AudioPlayerState.Paused;
        return true;
    }
    /// <summary>
    /// Drains the router's notices, disposing released sources without raising any event.
    /// </summary>
    private void DiscardGaplessNotices()
    {
        while (_gaplessRouter?.TryDequeueNotice(out var notice) == true) notice.ReleasedSource?.Dispose();
    }
    /// <summary>
    /// Drops a staged next track and applies the current ReplayGain and normalization choice to the
    /// active gapless source.
    /// </summary>
    private void UpdateGaplessGain()
    {
        lock (_playbackSync)
        {
            if (_gaplessRouter == null) return;
            InvalidateNextCore();
            _gaplessRouter.Active.ConfigureGain(_replayGainSelection, _replayGainEnabled, _normEnabled);
        }
    }
    /// <summary>
    /// Runs on the output's stop callback without taking the lock; the exchange lets only the first
    /// stop of a session be queued, but every stop in gapless mode returns true so the ordinary
    /// handling is skipped.
    /// </summary>
    private bool QueueGaplessTerminal(StoppedEventArgs e)
    {
        var router = Volatile.Read(ref _gaplessRouter);
        if (router == null) return false;
        if (Interlocked.Exchange(ref _terminalQueued, 1) == 0)
            _sequenceTerminals.Enqueue(new SequenceTerminal(router, Volatile.Read(ref _playbackOperationId), e.Exception));
        return true;
    }
    /// <summary>
    /// Every 5 ms it delivers router notices, then queued stops, then the newest spectrum, until
    /// Dispose cancels the token.
    /// </summary>
    private async Task GaplessWorkerAsync()
    {
        try
        {
            while (!_gaplessWorkerCancellation.IsCancellationRequested)
            {
                GaplessSampleRouter? router; long generation;
                lock (_playbackSync) { router = _gaplessRouter; generation = _playbackOperationId; }
                // Transition notices for the live router are delivered on each pass, even with no
                // stop queued.
                if (router != null) await DeliverGaplessNoticesAsync(router, generation).ConfigureAwait(false);
                while (_sequenceTerminals.TryDequeue(out var terminal))
                {
                    // Notices still pending from that router are delivered first, so transitions
                    // are raised before the end of the sequence.
                    await DeliverGaplessNoticesAsync(terminal.Router, terminal.Generation).ConfigureAwait(false);
                    PlaybackTrackRequest request;
                    lock (_playbackSync)
                    {
                        // The continue skips a stop whose router or generation is no longer
                        // current, leaving state and events untouched.
                        if (!ReferenceEquals(_gaplessRouter, terminal.Router) || _playbackOperationId != terminal.Generation) continue;
                        // The state becomes Stopped while the router stays installed, so the
                        // request still names the last track played.
                        request = terminal.Router.Active.Request; _positionTimer.Stop(); State = AudioPlayerState.Stopped;
                    }
                    // A stop with an exception is reported against the last track's path; a clean
                    // stop raises TrackEnded with that track's sequence id and token.
                    if (terminal.Error != null) NotifyHandlers(PlaybackError, new PlaybackErrorEventArgs(
                        request.Track.FilePath, ClassifyError(terminal.Error), terminal.Error));
                    else NotifyHandlers(TrackEnded, new PlaybackSequenceEndedEventArgs(request.SequenceId, request.Token));
                }
                var fft = Interlocked.Exchange(ref _pendingGaplessFft, null);
                if (fft != null) NotifyHandlers(FftDataAvailable, fft);
                // Cancellation during the delay throws, and the catch below ends the loop.
                await Task.Delay(5, _gaplessWorkerCancellation.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Delivers pending gapless transition notices once the router has finished its current read.
    /// </summary>
    public async Task SynchronizeTransitionsAsync(CancellationToken cancellationToken = default)
    {
        // Shares the delivery gate with the worker, so notices are dequeued by one caller at a
        // time.
        await _noticeDeliveryGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            GaplessSampleRouter? router; long generation;
            lock (_playbackSync) { router = _gaplessRouter; generation = _playbackOperationId; }
            // Without a router there is nothing to deliver; otherwise it polls every 1 ms until
            // the router finishes its read, then delivers on the caller's thread.
            if (router == null) return;
            while (router.IsReading) await Task.Delay(1, cancellationToken).ConfigureAwait(false);
            DeliverGaplessNotices(router, generation);
        }
        finally
        {
            _noticeDeliveryGate.Release();
        }
    }

    private async Task DeliverGaplessNoticesAsync(GaplessSampleRouter router, long generation)
    {
        // The wait uses the worker's token so Dispose can end a wait that would otherwise block.
        await _noticeDeliveryGate.WaitAsync(_gaplessWorkerCancellation.Token).ConfigureAwait(false);
        try
        {
            DeliverGaplessNotices(router, generation);
        }
        finally
        {
            _noticeDeliveryGate.Release();
        }
    }

    /// <summary>
    /// Each notice's released source is disposed no matter what; transitions are raised only while
    /// the router is current and the sequence still matches.
    /// </summary>
    private void DeliverGaplessNotices(GaplessSampleRouter router, long generation)
    {
        while (router.TryDequeueNotice(out var notice))
        {
            notice.ReleasedSource?.Dispose();
            if (notice.Transition is { } transition)
            {
                lock (_playbackSync)
                {
                    // The continue moves on to the next notice; the check runs under the lock, but
                    // the event is raised after it is released.
                    if (!ReferenceEquals(router, _gaplessRouter) || transition.SequenceId != router.Active.Request.SequenceId) continue;
                }
                NotifyHandlers(TrackTransitioned, transition);
            }
        }
    }
    /// <summary>
    /// Pairs a generation id with the cancellation source created for it; IsCurrentOperation checks
    /// both.
    /// </summary>
    private readonly record struct PlaybackOperation(long Id, CancellationTokenSource Cancellation);

    /// <summary>
    /// Holds freshly opened readers until AdoptPlaybackReaders takes them, and disposes them on
    /// Dispose unless ownership was released.
    /// </summary>
    private sealed class PlaybackReaderResources : IDisposable
    {
        /// <summary>
        /// Starts owning the readers, so an unadopted result is always disposed.
        /// </summary>
        private bool _ownsReaders = true;

        public AudioFileReader? Reader { get; init; }
        public MediaFoundationReader? MediaFoundationReader { get; init; }
        public VorbisWaveReader? VorbisReader { get; init; }
        public global::NAudio.Flac.FlacReader? FlacReader { get; init; }
        public VolumeSampleProvider? VolumeProvider { get; init; }

        public void ReleaseOwnership() => _ownsReaders = false;

        public void Dispose()
        {
            // After ReleaseOwnership the player's fields own the readers, and disposing here would
            // close readers in use.
            if (!_ownsReaders) return;
            Reader?.Dispose();
            MediaFoundationReader?.Dispose();
            VorbisReader?.Dispose();
            FlacReader?.Dispose();
        }
    }

    /// <summary>
    /// Invokes each subscriber separately and swallows its exceptions, so one failing handler
    /// neither skips the others nor ends the worker loop; a null handler list does nothing.
    /// </summary>
    private void NotifyHandlers<T>(EventHandler<T>? handlers, T value)
    {
        foreach (var handler in handlers?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { ((EventHandler<T>)handler).Invoke(this, value); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Non-generic counterpart used for TrackEnded, which is a plain EventHandler.
    /// </summary>
    private void NotifyHandlers(EventHandler? handlers, EventArgs value)
    {
        foreach (var handler in handlers?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { ((EventHandler)handler).Invoke(this, value); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Captures the router and generation at the time of the stop so the worker can tell whether
    /// that session is still current.
    /// </summary>
    private sealed record SequenceTerminal(GaplessSampleRouter Router, long Generation, Exception? Error);
}
