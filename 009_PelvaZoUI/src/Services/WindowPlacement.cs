using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace PelvaZo.UI.Services;

/// <summary>
/// Clamps transient windows (dialogs, palettes, the track inspector) so they stay fully inside the
/// usable screen area of the monitor they open on — including per-monitor DPI (mixed-DPI 2-monitor rig).
/// </summary>
public static class WindowPlacement
{
    /// <summary>
    /// The usable desktop of the screen <paramref name="window"/> appears on, in device-independent
    /// pixels. Resolved from the owner's monitor (the window itself is usually not shown yet) and its
    /// DPI scale.
    /// </summary>
    public static Rect WorkAreaOf(Window window)
    {
        // A not-yet-shown window usually has no handle of its own, so the owner's monitor decides
        // where it opens.
        Window owner = window.Owner ?? window;
        IntPtr handle = new WindowInteropHelper(owner).Handle;
        if (handle == IntPtr.Zero)
            return SystemParameters.WorkArea; // primary-monitor fallback (no interop handle yet)

        // WinForms Screen gives the working area (the desktop minus the taskbar) in physical
        // pixels.
        System.Drawing.Rectangle pixels =
            System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
        // Uses the owner's per-monitor DPI. For example, 1920 px wide at 150% is 1280 DIPs.
        DpiScale dpi = VisualTreeHelper.GetDpi(owner);

        return ToDeviceIndependent(
            new Rect(pixels.X, pixels.Y, pixels.Width, pixels.Height), dpi);
    }

    /// <summary>Converts a screen rect (e.g. a monitor working area in device pixels) to device-independent units.</summary>
    public static Rect ToDeviceIndependent(Rect pixels, DpiScale dpi) => new(
        pixels.X / dpi.DpiScaleX,
        pixels.Y / dpi.DpiScaleY,
        pixels.Width / dpi.DpiScaleX,
        pixels.Height / dpi.DpiScaleY);

    /// <summary>
    /// Shrinks the window's <see cref="Window.Width"/>/<see cref="Window.Height"/> (and clamps <c>MinWidth</c>/<c>MinHeight</c>)
    /// to fit <paramref name="workArea"/>, then repositions it to keep every edge on-screen.
    /// A window that is not in the normal state is left untouched.
    /// </summary>
    public static void KeepInside(Window window, Rect workArea)
    {
        Window w = window;
        // Maximized or minimized windows are placed by the system, so their bounds are not
        // touched.
        if (w.WindowState != WindowState.Normal)
            return;

        // MinWidth and MinHeight are lowered first, because WPF would otherwise keep a window
        // larger than the work area despite the Width clamp below.
        w.MinWidth = Math.Min(w.MinWidth, workArea.Width);
        w.MinHeight = Math.Min(w.MinHeight, workArea.Height);

        if (w.Width > workArea.Width) w.Width = workArea.Width;
        if (w.Height > workArea.Height) w.Height = workArea.Height;

        // NaN means auto or unset, so the window is left for WPF to place. For example, Left=1500,
        // Width=600, Right=1920 gives Left=1320. Clamping to Left last keeps the top-left edge
        // visible when the window is too wide.
        if (!double.IsNaN(w.Left) && !double.IsNaN(w.Width))
            w.Left = Math.Max(workArea.Left, Math.Min(w.Left, workArea.Right - w.Width));
        if (!double.IsNaN(w.Top) && !double.IsNaN(w.Height))
            w.Top = Math.Max(workArea.Top, Math.Min(w.Top, workArea.Bottom - w.Height));
    }
}
