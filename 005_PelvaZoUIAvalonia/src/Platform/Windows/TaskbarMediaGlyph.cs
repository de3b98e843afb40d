namespace PelvaZo.UI.Avalonia.Platform.Windows;

/// <summary>The glyphs drawn on the taskbar thumbnail's media buttons.</summary>
public enum TaskbarMediaGlyph
{
    Previous,
    Play,
    Pause,
    Next
}
