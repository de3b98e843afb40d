namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Abstraction over platform monitor/screen enumeration so the UI layer can resolve
/// window bounds without depending on Avalonia's <c>Screen</c> API or the concrete
/// <c>IScreenInfoProvider</c> implementations.
///
/// Implementations should return usable bounds even during early startup, before the
/// UI toolkit has fully initialized (e.g. by falling back to Win32 EnumDisplayMonitors).
/// </summary>
public interface IScreenService
{
    /// <summary>
    /// Returns the primary work area in logical coordinates.
    /// Safe to call even before the Avalonia application has fully initialized.
    /// Returns zeroed bounds if physical dimensions are not yet measurable.
    /// </summary>
    ScreenBounds GetPrimaryWorkArea();

    /// <summary>
    /// Returns bounds for all screens in the display group.
    /// Useful for diagnostics and multi-monitor awareness logic.
    /// May return an empty list if screen enumeration is not yet available.
    /// </summary>
    IReadOnlyList<ScreenBounds> GetAllScreens();

    /// <summary>
    /// Returns <c>true</c> if the given global point lies directly on a screen,
    /// <c>false</c> otherwise.
    ///
    /// Used by <see cref="PelvaZo.UI.Services.SafeScreenResolver"/> to validate
    /// a saved position before attempting to restore it.
    /// </summary>
    bool IsPointOnScreen(double x, double y);
}
