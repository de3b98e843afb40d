using Avalonia;
using Avalonia.Controls;

namespace PelvaZo.UI.Avalonia.Views.Controls;

/// <summary>
/// Attached property that marks a <see cref="DataGridRow"/> as the currently
/// playing track. Setting it toggles the "is-current" style class on the row.
/// </summary>
public sealed class PlayingTrackRow : AvaloniaObject
{
    public static readonly AttachedProperty<bool> IsCurrentProperty =
        AvaloniaProperty.RegisterAttached<PlayingTrackRow, DataGridRow, bool>(
            "IsCurrent", default(bool));

    /// <summary>
    /// Static constructor runs before the property is first used through this class, so the class
    /// handler is attached before any row sets the value; without it the style class would never
    /// change.
    /// </summary>
    static PlayingTrackRow()
    {
        IsCurrentProperty.Changed.AddClassHandler<DataGridRow>(
            (row, change) => row.Classes.Set("is-current", change.GetNewValue<bool>()));
    }

    /// <summary>
    /// Accessors follow Avalonia's Get/Set naming so XAML can bind PlayingTrackRow.IsCurrent on
    /// rows.
    /// </summary>
    public static bool GetIsCurrent(DataGridRow row) => row.GetValue(IsCurrentProperty);
    public static void SetIsCurrent(DataGridRow row, bool value) => row.SetValue(IsCurrentProperty, value);
}
