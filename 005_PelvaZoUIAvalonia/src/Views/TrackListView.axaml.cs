/*
 * Wraps a track column definition as a bindable on/off item: user changes to IsActive toggle the
 * column in the service, and RefreshFromService copies the service's state back without toggling
 * it again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Presentation.Columns;

namespace PelvaZo.UI.Avalonia.Views;

public sealed class ColumnToggleItem : ObservableObject
{
    private readonly ITrackColumnService _columnService;
    private readonly TrackColumnDefinition _col;
    private bool _isActive;
    /// <summary>
    /// True only inside RefreshFromService, so the IsActive setter skips ToggleColumn and syncing
    /// cannot flip the column back.
    /// </summary>
    private bool _updatingFromService;

    public string Id => _col.Id;
    public string Header => _col.Header;
    public string Description => _col.Description;
    public ColumnCategory Category => _col.Category;
    public bool ShowCategoryHeader { get; init; }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // SetProperty returns false for an unchanged value, so re-setting the same state
            // toggles nothing.
            if (SetProperty(ref _isActive, value) && !_updatingFromService)
            {
                _columnService.ToggleColumn(_col.Id);
            }
        }
    }

    public ColumnToggleItem(TrackColumnDefinition col, bool active, ITrackColumnService columnService)
    {
        _col = col;
        // Assigns the field directly, so construction neither toggles the column nor raises a
        // change notification.
        _isActive = active;
        _columnService = columnService;
    }

    internal void RefreshFromService()
    {
        _updatingFromService = true;
        IsActive = _columnService.IsColumnActive(_col.Id);
        _updatingFromService = false;
    }
}
