namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Abstraction over platform tray icon functionality.
/// Enables testability and UI-independent ViewModel design.
/// </summary>
public interface ITrayService
{
    /// <summary>
    /// The events let view models react to the tray without referencing the platform UI.
    /// </summary>
    void Show();
    void Hide();
    void SetToolTip(string tooltip);
    void ShowNotification(string title, string message);
    
    event EventHandler TrayIconClicked;
    event EventHandler ShowWindowRequested;
    event EventHandler ExitRequested;
}
