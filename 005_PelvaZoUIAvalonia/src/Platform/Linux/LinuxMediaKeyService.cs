using System.Runtime.InteropServices;
using Avalonia.Threading;
using PelvaZo.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.Avalonia.Platform.Linux;

/// <summary>
/// Captures global media key presses on X11 via XGrabKey.
/// If no X display is available (pure Wayland session) this is a silent no-op.
///
/// Media key keysyms handled:
///   XF86AudioPlay  0x1008FF14 — Play / Pause
///   XF86AudioStop  0x1008FF15 — Stop  (mapped to PlayPause)
///   XF86AudioPrev  0x1008FF16 — Previous track
///   XF86AudioNext  0x1008FF17 — Next track
/// </summary>
public sealed class LinuxMediaKeyService : IGlobalMediaKeyService
{
    /// <summary>
    /// The keysyms must match the mapping in PollLoop; a keysym grabbed here but missing there is
    /// swallowed without effect.
    /// </summary>
    private const ulong XF86AudioPlay = 0x1008FF14UL;
    private const ulong XF86AudioStop = 0x1008FF15UL;
    private const ulong XF86AudioPrev = 0x1008FF16UL;
    private const ulong XF86AudioNext = 0x1008FF17UL;

    private const int GrabModeAsync = 1;
    private const int KeyPress      = 2;

    // AnyModifier = (1 << 15) = 32768
    private const uint AnyModifier = 32768u;

    private readonly ILogger<LinuxMediaKeyService> _logger;

    private nint              _display = 0;
    private nint              _rootWindow = 0;
    private CancellationTokenSource? _cts;
    private Task?             _pollTask;
    private bool              _started;

    public event EventHandler<MediaKeyAction>? MediaKeyPressed;

    private static readonly ulong[] MediaKeySyms =
        [XF86AudioPlay, XF86AudioStop, XF86AudioPrev, XF86AudioNext];

    public LinuxMediaKeyService(ILogger<LinuxMediaKeyService> logger)
    {
        _logger = logger;
    }

    // ── X11 structures ────────────────────────────────────────────────────────

    // Minimal XEvent union: we only need type and the key event fields.
    // XEvent is 192 bytes on all Linux 64-bit platforms.
    [StructLayout(LayoutKind.Explicit, Size = 192)]
    private struct XEvent
    {
        /// <summary>
        /// Explicit layout keeps the struct at 192 bytes, so XNextEvent can write a full event
        /// without overrunning it.
        /// </summary>
        [FieldOffset(0)]  public int  type;    // first field of every XEvent
        // XKeyEvent layout at offset 0: type, serial, send_event, display, window, root, subwindow, time, x, y, x_root, y_root, state, keycode...
        [FieldOffset(84)] public uint keycode; // keycode field offset within XKeyEvent
    }

    // ── P/Invoke ──────────────────────────────────────────────────────────────

    [DllImport("libX11.so.6")]
    private static extern nint XOpenDisplay(string? display);

    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(nint display);

    [DllImport("libX11.so.6")]
    private static extern nint XDefaultRootWindow(nint display);

    [DllImport("libX11.so.6")]
    private static extern int XGrabKey(
        nint display, int keycode, uint modifiers, nint grabWindow,
        bool ownerEvents, int pointerMode, int keyboardMode);

    [DllImport("libX11.so.6")]
    private static extern int XUngrabKey(nint display, int keycode, uint modifiers, nint grabWindow);

    [DllImport("libX11.so.6")]
    private static extern int XKeysymToKeycode(nint display, ulong keysym);

    [DllImport("libX11.so.6")]
    private static extern int XPending(nint display);

    [DllImport("libX11.so.6")]
    private static extern int XNextEvent(nint display, out XEvent xevent);

    [DllImport("libX11.so.6")]
    private static extern ulong XKeycodeToKeysym(nint display, byte keycode, int index);

    // ── Start ─────────────────────────────────────────────────────────────────

    public void Start()
    {
        // A second Start while running is ignored. Once Stop has run, Start releases the old
        // display connection and opens a new one.
        if (_started) return;
        if (_display != 0) Dispose();

        try
        {
            // Null selects the display named by the DISPLAY environment variable; without it the
            // result is 0 and Start returns.
            _display = XOpenDisplay(null);
            if (_display == 0)
            {
                _logger.LogDebug("LinuxMediaKeyService: XOpenDisplay returned null — not running under X11");
                return;
            }

            _rootWindow = XDefaultRootWindow(_display);

            // Grab each media key
            foreach (ulong keysym in MediaKeySyms)
            {
                int keycode = XKeysymToKeycode(_display, keysym);
                // A keysym with no keycode in the current keymap yields 0 and is skipped, so
                // missing keys never fail Start.
                if (keycode != 0)
                    XGrabKey(_display, keycode, AnyModifier, _rootWindow,
                             ownerEvents: false, pointerMode: GrabModeAsync, keyboardMode: GrabModeAsync);
            }

            _cts     = new CancellationTokenSource();
            _started = true;

            // The loop polls the same display connection that holds the grabs; Dispose must close
            // it only after cancellation.
            _pollTask = Task.Run(() => PollLoop(_cts.Token));

            _logger.LogInformation("LinuxMediaKeyService: XGrabKey media key capture started");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "LinuxMediaKeyService: failed to start X11 key grabbing — media keys unavailable");
        }
    }

    // ── Poll loop ─────────────────────────────────────────────────────────────

    private void PollLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // XNextEvent would block, and a blocked call could not see the cancellation, so
                // pending events are checked first and the loop sleeps 20 ms when idle.
                if (XPending(_display) == 0)
                {
                    Thread.Sleep(20);
                    continue;
                }

                XNextEvent(_display, out XEvent xev);

                if (xev.type != KeyPress) continue;

                // Index 0 is the unshifted keysym, which is what the grabbed media keys resolve
                // to.
                ulong sym = XKeycodeToKeysym(_display, (byte)xev.keycode, 0);

                MediaKeyAction? action = sym switch
                {
                    XF86AudioPlay => MediaKeyAction.PlayPause,
                    XF86AudioStop => MediaKeyAction.PlayPause,
                    XF86AudioNext => MediaKeyAction.Next,
                    XF86AudioPrev => MediaKeyAction.Previous,
                    _             => null
                };

                if (action.HasValue)
                {
                    var captured = action.Value;
                    Dispatcher.UIThread.InvokeAsync(() => MediaKeyPressed?.Invoke(this, captured));
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "LinuxMediaKeyService: error in poll loop");
                // The longer pause stops a repeating error from flooding the log.
                Thread.Sleep(100);
            }
        }
    }

    // ── Stop / Dispose ────────────────────────────────────────────────────────

    public void Stop()
    {
        _cts?.Cancel();
        // Stop leaves the grabs and the display open; Dispose ungrabs the keys and closes the
        // connection.
        _started = false;
    }

    public void Dispose()
    {
        _cts?.Cancel();
        try { _pollTask?.Wait(); } catch { }

        // Each keycode is looked up again, so the ungrab matches the keys grabbed under the same
        // keymap.
        if (_display != 0)
        {
            try
            {
                foreach (ulong keysym in MediaKeySyms)
                {
                    int keycode = XKeysymToKeycode(_display, keysym);
                    if (keycode != 0)
                        XUngrabKey(_display, keycode, AnyModifier, _rootWindow);
                }
                XCloseDisplay(_display);
            }
            catch { }

            _display = 0;
        }

        _cts?.Dispose();
        _cts = null;
    }
}
