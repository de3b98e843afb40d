/*
 * Adds Previous, Play/Pause and Next buttons to a window's taskbar thumbnail through the shell's
 * ITaskbarList3 COM interface, and shows playback progress on the taskbar button. Initialize must
 * run first: it creates the COM object, adds the buttons and subclasses the window procedure so
 * that button clicks reach the supplied actions. The other public methods do nothing while
 * _taskbar is null, which is also the state after any failure in Initialize. Dispose restores the
 * window procedure, destroys every icon created here and releases the COM object.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PelvaZo.UI.Avalonia.Platform.Windows;

[SupportedOSPlatform("windows")]
public sealed class WindowsTaskbarService : IDisposable
{
    /// <summary>
    /// Every non-zero icon handle made by CreateMediaIcon, kept until Dispose destroys them.
    /// </summary>
    private readonly List<IntPtr> _ownedIcons = [];
    private ITaskbarList3? _taskbar;
    private IntPtr _hwnd;
    /// <summary>
    /// Holds the delegate whose native pointer is installed as the window procedure, so the garbage
    /// collector cannot collect it while the window can still call it.
    /// </summary>
    private WindowProc? _windowProc;
    /// <summary>
    /// Previous window procedure returned by the subclassing call; unhandled messages are forwarded
    /// to it, and Dispose puts it back.
    /// </summary>
    private IntPtr _originalWindowProc;
    private const ushort BTN_PREV = 1;
    private const ushort BTN_PLAYPAUSE = 2;
    private const ushort BTN_NEXT = 3;
    private Action? _previousAction;
    private Action? _playPauseAction;
    private Action? _nextAction;
    private const int GWLP_WNDPROC = -4;
    private const uint WM_COMMAND = 0x0111;
    private const ushort THBN_CLICKED = 0x1800;

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
    private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);
    [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
    private static extern IntPtr CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    public void Initialize(IntPtr hwnd, Action previousAction, Action playPauseAction, Action nextAction)
    {
        try
        {
            _hwnd = hwnd;
            _previousAction = previousAction;
            _playPauseAction = playPauseAction;
            _nextAction = nextAction;

            // Looks up the COM class by its CLSID; a missing class throws, and the catch below
            // turns that into a disabled service.
            var taskbarType = Type.GetTypeFromCLSID(new Guid("56fdf344-fd6d-11d0-958a-006097c9a090")) ?? throw new InvalidOperationException("TaskbarList CLSID not found");
            _taskbar = (ITaskbarList3)Activator.CreateInstance(taskbarType)!;
            // HrInit must succeed before any other ITaskbarList3 call is made.
            _taskbar.HrInit();

            var prevIcon = CreateMediaIcon(TaskbarMediaGlyph.Previous);
            var playIcon = CreateMediaIcon(TaskbarMediaGlyph.Play);
            var nextIcon = CreateMediaIcon(TaskbarMediaGlyph.Next);

            var buttons = new[]
            {
                new THUMBBUTTON { dwMask = THBMASK.THB_ICON | THBMASK.THB_TOOLTIP | THBMASK.THB_FLAGS, iId = BTN_PREV, hIcon = prevIcon, szTip = "Previous", dwFlags = THBFLAGS.THBF_ENABLED },
                new THUMBBUTTON { dwMask = THBMASK.THB_ICON | THBMASK.THB_TOOLTIP | THBMASK.THB_FLAGS, iId = BTN_PLAYPAUSE, hIcon = playIcon, szTip = "Play / Pause", dwFlags = THBFLAGS.THBF_ENABLED },
                new THUMBBUTTON { dwMask = THBMASK.THB_ICON | THBMASK.THB_TOOLTIP | THBMASK.THB_FLAGS, iId = BTN_NEXT, hIcon = nextIcon, szTip = "Next", dwFlags = THBFLAGS.THBF_ENABLED }
            };
            // The iId values become the low word of the WM_COMMAND wParam that WindowProcedure
            // decodes.
            _taskbar.ThumbBarAddButtons(hwnd, (uint)buttons.Length, buttons);
            HookWindowProc();
        }
        catch
        {
            // Any failure, including one after the buttons were added, leaves _taskbar null, so
            // every later public call returns at once.
            _taskbar = null;
        }
    }

    public void SetProgress(double progress, bool hasTrack, bool isPaused = false)
    {
        if (_taskbar == null) return;
        try
        {
            // With no track the state is NoProgress and no value is sent; otherwise the state is
            // Paused or Normal.
            var state = hasTrack ? (isPaused ? TaskbarProgressState.Paused : TaskbarProgressState.Normal) : TaskbarProgressState.NoProgress;
            _taskbar.SetProgressState(_hwnd, state);
            // Progress is scaled to thousandths and truncated, e.g. 0.4237 gives 423 of 1000;
            // inputs outside 0 to 1 are clamped first, so 1.5 gives 1000.
            if (hasTrack) _taskbar.SetProgressValue(_hwnd, (ulong)(Math.Clamp(progress, 0, 1) * 1000), 1000);
        }
        catch { }
    }

    public void UpdatePlayPauseButton(bool isPlaying)
    {
        if (_taskbar == null) return;
        try
        {
            // Each call creates a new icon, which is added to _ownedIcons and freed only in
            // Dispose.
            var icon = CreateMediaIcon(isPlaying ? TaskbarMediaGlyph.Pause : TaskbarMediaGlyph.Play);
            var buttons = new[]
            {
                new THUMBBUTTON { dwMask = THBMASK.THB_ICON | THBMASK.THB_TOOLTIP | THBMASK.THB_FLAGS, iId = BTN_PLAYPAUSE, hIcon = icon, szTip = isPlaying ? "Pause" : "Play", dwFlags = THBFLAGS.THBF_ENABLED }
            };
            // Only the button with iId BTN_PLAYPAUSE is changed; the other two keep their
            // settings.
            _taskbar.ThumbBarUpdateButtons(_hwnd, 1, buttons);
        }
        catch { }
    }

    public void SetThumbnailTooltip(string tooltip)
    {
        if (_taskbar == null) return;
        try { _taskbar.SetThumbnailTooltip(_hwnd, tooltip); } catch { }
    }

    private void HookWindowProc()
    {
        _windowProc = WindowProcedure;
        var wndProcPtr = Marshal.GetFunctionPointerForDelegate(_windowProc);
        // On 32-bit processes the pointer passes through SetWindowLongW as an int.
        _originalWindowProc = SetWindowLongPtr(_hwnd, GWLP_WNDPROC, wndProcPtr);
    }

    private IntPtr WindowProcedure(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        // For a thumbnail button click the high word of wParam is THBN_CLICKED and the low word is
        // the button id. For example, wParam 0x18000002 gives high word 0x1800 and id 2, which
        // runs the play/pause action.
        if (msg == WM_COMMAND && HighWord(wParam) == THBN_CLICKED)
        {
            var buttonId = LowWord(wParam);
            switch (buttonId)
            {
                // A click that is handled returns zero and is not passed to the original
                // procedure.
                case BTN_PREV: _previousAction?.Invoke(); return IntPtr.Zero;
                case BTN_PLAYPAUSE: _playPauseAction?.Invoke(); return IntPtr.Zero;
                case BTN_NEXT: _nextAction?.Invoke(); return IntPtr.Zero;
            }
        }
        // Every other message, and any click with an unknown id, goes to the previous window
        // procedure.
        return _originalWindowProc != IntPtr.Zero ? CallWindowProc(_originalWindowProc, hwnd, msg, wParam, lParam) : IntPtr.Zero;
    }

    private IntPtr CreateMediaIcon(TaskbarMediaGlyph glyph)
    {
        var handle = WindowsTaskbarIconFactory.Create(glyph);
        if (handle != IntPtr.Zero) _ownedIcons.Add(handle);
        return handle;
    }

    /// <summary>
    /// Chooses the export by pointer size and returns the previous value, which HookWindowProc
    /// keeps as the original procedure.
    /// </summary>
    private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        => IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, nIndex, dwNewLong) : new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));

    private static ushort LowWord(IntPtr value) => (ushort)(value.ToInt64() & 0xffff);
    private static ushort HighWord(IntPtr value) => (ushort)((value.ToInt64() >> 16) & 0xffff);

    public void Dispose()
    {
        // The original procedure is restored before the delegate reference is dropped, so the
        // window never calls a delegate that may have been collected.
        if (_originalWindowProc != IntPtr.Zero && _hwnd != IntPtr.Zero)
        {
            try { SetWindowLongPtr(_hwnd, GWLP_WNDPROC, _originalWindowProc); } catch { }
            _originalWindowProc = IntPtr.Zero;
            _windowProc = null;
        }
        foreach (var icon in _ownedIcons) { try { WindowsTaskbarIconFactory.Destroy(icon); } catch { } }
        _ownedIcons.Clear();
        if (_taskbar != null) { Marshal.ReleaseComObject(_taskbar); _taskbar = null; }
    }

    public enum TaskbarProgressState { NoProgress = 0, Indeterminate = 1, Normal = 2, Error = 4, Paused = 8 }

    private delegate IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// THBF_ENABLED is zero, so an enabled button simply sets no flag bits.
    /// </summary>
    [Flags] private enum THBFLAGS : uint { THBF_ENABLED = 0x00000000, THBF_DISABLED = 0x00000001, THBF_DISMISSONCLICK = 0x00000002, THBF_NOBACKGROUND = 0x00000004, THBF_HIDDEN = 0x00000008 }
    [Flags] private enum THBMASK : uint { THB_BITMAP = 0x00000001, THB_ICON = 0x00000002, THB_TOOLTIP = 0x00000004, THB_FLAGS = 0x00000008 }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct THUMBBUTTON { public THBMASK dwMask; public uint iId; public uint iBitmap; public IntPtr hIcon; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szTip; public THBFLAGS dwFlags; }

    [ComImport]
    [Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);
        void SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal);
        void SetProgressState(IntPtr hwnd, TaskbarProgressState tbpFlags);
        void RegisterTab(IntPtr hwndTab, IntPtr hwndMDI);
        void UnregisterTab(IntPtr hwndTab);
        void SetTabOrder(IntPtr hwndTab, IntPtr hwndInsertBefore);
        void SetTabActive(IntPtr hwndTab, IntPtr hwndMDI, uint dwReserved);
        void ThumbBarAddButtons(IntPtr hwnd, uint cButtons, [MarshalAs(UnmanagedType.LPArray)] THUMBBUTTON[] pButton);
        void ThumbBarUpdateButtons(IntPtr hwnd, uint cButtons, [MarshalAs(UnmanagedType.LPArray)] THUMBBUTTON[] pButton);
        void ThumbBarSetImageList(IntPtr hwnd, IntPtr himl);
        void SetOverlayIcon(IntPtr hwnd, IntPtr hIcon, [MarshalAs(UnmanagedType.LPWStr)] string pszDescription);
        void SetThumbnailTooltip(IntPtr hwnd, [MarshalAs(UnmanagedType.LPWStr)] string pszTip);
        void SetThumbnailClip(IntPtr hwnd, ref RECT prcClip);
    }

    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
