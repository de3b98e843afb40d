/*
 * Listens for system-defined events through a CoreGraphics event tap that is serviced by a
 * CoreFoundation run loop on its own background thread. For each event, the callback builds an
 * NSEvent through the Objective-C runtime and reads its subtype and data1. Key-down presses of
 * play, next, previous and fast are mapped to a MediaKeyAction, and MediaKeyPressed is raised on
 * the Avalonia UI thread. Start creates the tap and the thread. The run-loop thread stores
 * _runLoop so that Stop can disable the tap and end that loop from another thread.
 */
using System.Runtime.InteropServices;
using Avalonia.Threading;
using PelvaZo.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.Avalonia.Platform.MacOs;

/// <summary>
/// Captures global media key presses on macOS by tapping <c>NSSystemDefined</c> CGEvents
/// (subtype 8 = NX_SUBTYPE_AUX_CONTROL_BUTTONS) via <c>CGEventTapCreate</c>.
/// Requires Accessibility permission; the tap is created with <c>kCGEventTapOptionListenOnly</c>
/// so it never blocks key delivery to other apps.
/// </summary>
public sealed class MacOsMediaKeyService : IGlobalMediaKeyService
{
    // CGEventTap constants
    private const uint kCGHIDEventTap              = 0;
    private const uint kCGHeadInsertEventTap        = 0;
    private const uint kCGEventTapOptionListenOnly  = 1;

    // NSSystemDefined = 14
    private const uint NxSysDefined = 14;
    // NX_SUBTYPE_AUX_CONTROL_BUTTONS = 8
    private const int  NX_SUBTYPE_AUX_CONTROL_BUTTONS = 8;

    // NX_KEYTYPE values packed in data1 byte 2 (bits 16-23)
    private const int NX_KEYTYPE_PLAY     = 16;
    private const int NX_KEYTYPE_NEXT     = 17;
    private const int NX_KEYTYPE_PREVIOUS = 18;
    private const int NX_KEYTYPE_FAST     = 19;
    /// <summary>
    /// Compared only with bits 8-15 of data1, so an event whose middle byte holds any other value
    /// yields no action.
    /// </summary>
    private const int NX_KEYDOWN          = 10;

    private readonly ILogger<MacOsMediaKeyService> _logger;

    // Stored to prevent GC from collecting the unmanaged callback
    private CGEventTapCallBack? _callbackDelegate;

    /// <summary>
    /// Mach port of the tap; it stays 0 until CGEventTapCreate succeeds, and Stop tests it before
    /// disabling.
    /// </summary>
    private nint _tap;
    /// <summary>
    /// Written by the run-loop thread once it starts, so it is 0 until then and Stop only signals a
    /// nonzero loop.
    /// </summary>
    private nint _runLoop;
    private Thread? _runLoopThread;

    public event EventHandler<MediaKeyAction>? MediaKeyPressed;

    public MacOsMediaKeyService(ILogger<MacOsMediaKeyService> logger)
    {
        _logger = logger;
    }

    // ── P/Invoke — CoreGraphics ───────────────────────────────────────────────

    // CGEventTapCreate: use nint for mach port so we can check for 0
    [DllImport("CoreGraphics.framework/CoreGraphics")]
    private static extern nint CGEventTapCreate(
        uint  tap,
        uint  place,
        uint  options,
        ulong eventsOfInterest,
        CGEventTapCallBack callback,
        nint  userInfo);

#pragma warning disable CA1416
    [DllImport("CoreGraphics.framework/CoreGraphics")]
    private static extern void CGEventTapEnable(nint tap, bool enable);
#pragma warning restore CA1416

    /// <summary>
    /// Wraps the tap's mach port in a run-loop source, and the loop delivers tap callbacks through
    /// that source.
    /// </summary>
    [DllImport("CoreFoundation.framework/CoreFoundation")]
    private static extern nint CFMachPortCreateRunLoopSource(nint allocator, nint tap, long order);

    [DllImport("CoreFoundation.framework/CoreFoundation")]
    private static extern void CFRunLoopAddSource(nint rl, nint source, nint mode);

    [DllImport("CoreFoundation.framework/CoreFoundation")]
    private static extern nint CFRunLoopGetCurrent();

    [DllImport("CoreFoundation.framework/CoreFoundation")]
    private static extern void CFRunLoopRun();

    [DllImport("CoreFoundation.framework/CoreFoundation")]
    private static extern void CFRunLoopStop(nint rl);

#pragma warning restore CA1416

    // ── P/Invoke — libobjc (for reading NSEvent.subtype) ────────────────────

    [DllImport("/usr/lib/libobjc.dylib")]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.dylib")]
    private static extern nint sel_registerName(string name);

    /// <summary>
    /// Form with one pointer argument, used for eventWithCGEvent:.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib")]
    private static extern nint objc_msgSend(nint receiver, nint sel, nint arg);

    /// <summary>
    /// Binds the same entry point with no argument, for the subtype and data1 getters, whose
    /// results are cast down from nint.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend0(nint receiver, nint sel);

    /// <summary>
    /// Runs on the run-loop thread for each tapped event and returns the event unchanged.
    /// </summary>
    private nint EventTapCallback(nint proxy, uint type, nint @event, nint userInfo)
    {
        try
        {
            // Type 14 is the only type requested in the mask; any other type falls straight
            // through.
            if (type == NxSysDefined)
            {
                // Convert CGEvent to NSEvent to inspect subtype and data1
                nint nsEventClass = objc_getClass("NSEvent");
                nint eventWithCGEvent = sel_registerName("eventWithCGEvent:");
                // A result of 0 means no NSEvent was built, and the event is then ignored.
                nint nsEvent = objc_msgSend(nsEventClass, eventWithCGEvent, @event);

                if (nsEvent != 0)
                {
                    nint subtypeSelector = sel_registerName("subtype");
                    int subtype = (int)objc_msgSend0(nsEvent, subtypeSelector);

                    if (subtype == NX_SUBTYPE_AUX_CONTROL_BUTTONS)
                    {
                        nint data1Selector = sel_registerName("data1");
                        int data1 = (int)objc_msgSend0(nsEvent, data1Selector);

                        // data1: bits 16-23 = key type, bits 8-15 = flags, bits 0-7 = repeat
                        long keyType = (data1 & 0xFFFF0000L) >> 16;
                        int  flags   = (data1 & 0x0000FFFF) >> 8;

                        if (flags == NX_KEYDOWN)
                        {
                            // Fast-forward is treated like Next, and any other key type maps to
                            // null.
                            MediaKeyAction? captured = keyType switch
                            {
                                NX_KEYTYPE_PLAY     => MediaKeyAction.PlayPause,
                                NX_KEYTYPE_NEXT     => MediaKeyAction.Next,
                                NX_KEYTYPE_PREVIOUS => MediaKeyAction.Previous,
                                NX_KEYTYPE_FAST     => MediaKeyAction.Next,
                                _                   => null
                            };

                            if (captured.HasValue)
                                Dispatcher.UIThread.InvokeAsync(() => MediaKeyPressed?.Invoke(this, captured.Value));
                        }
                    }
                }
            }
        }
        catch
        {
            // Never let exceptions propagate through a native callback
        }

        return @event;
    }

    public void Start()
    {
        try
        {
            _callbackDelegate = EventTapCallback;

            // The mask 1 << 14 = 0x4000 selects only system-defined events.
            _tap = CGEventTapCreate(
                kCGHIDEventTap,
                kCGHeadInsertEventTap,
                kCGEventTapOptionListenOnly,
                eventsOfInterest: 1L << (int)NxSysDefined,
                callback: _callbackDelegate,
                userInfo: 0);

            // No thread starts here, so a later Stop finds both handles at 0 and does nothing.
            if (_tap == 0)
            {
                _logger.LogWarning(
                    "MacOsMediaKeyService: CGEventTapCreate failed — " +
                    "grant Accessibility permission in System Settings → Privacy & Security → Accessibility");
                return;
            }

            // The source is created on the calling thread but added to the loop on the new thread.
            nint source = CFMachPortCreateRunLoopSource(0, _tap, 0);
            CGEventTapEnable(_tap, true);

            _runLoopThread = new Thread(() =>
            {
                // Has to run on the new thread to obtain that thread's own loop, which Stop later
                // targets.
                _runLoop = CFRunLoopGetCurrent();
                // This is 0 when the exported mode could not be read.
                nint defaultMode = ResolveDefaultRunLoopMode();
                CFRunLoopAddSource(_runLoop, source, defaultMode);
                // Blocks until CFRunLoopStop is called, and then the thread ends.
                CFRunLoopRun();
            })
            {
                // A background thread does not keep the process alive at exit.
                IsBackground = true,
                Name = "MacOsMediaKeyRunLoop"
            };
            _runLoopThread.Start();

            _logger.LogInformation("MacOsMediaKeyService: CGEventTap media key capture started");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MacOsMediaKeyService: failed to start media key capture");
        }
    }

    /// <summary>
    /// Disables the tap first so no new callbacks arrive, then stops the loop, which lets the
    /// run-loop thread finish.
    /// </summary>
    public void Stop()
    {
        if (_tap != 0) CGEventTapEnable(_tap, false);
        if (_runLoop != 0) CFRunLoopStop(_runLoop);
    }

    /// <summary>
    /// Disposal does only what Stop does.
    /// </summary>
    public void Dispose() => Stop();

    // kCFRunLoopDefaultMode is exported as a variable in CoreFoundation,
    // so its value is read through the exported symbol pointer.
    private static nint ResolveDefaultRunLoopMode()
    {
        try
        {
            nint lib = NativeLibrary.Load("CoreFoundation.framework/CoreFoundation");
            nint ptr = NativeLibrary.GetExport(lib, "kCFRunLoopDefaultMode");
            // The export's address holds the CFString handle, so one pointer read yields the mode
            // itself.
            return Marshal.ReadIntPtr(ptr);
        }
        catch
        {
            // This 0 is passed on to CFRunLoopAddSource as it is.
            return 0;
        }
    }

    /// <summary>
    /// Cdecl signature that CoreGraphics calls; the returned pointer is the event handed back to
    /// the tap.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CGEventTapCallBack(nint proxy, uint type, nint @event, nint userInfo);
}
