using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaZo.Presentation.ViewModels;

public abstract class QueueViewModelBase : ObservableObject
{
    private bool _isLoading;
    private bool _loadDeferred;

    protected async Task ReloadAsync(Func<Task> loadCore)
    {
        // A reload requested mid-load is not run concurrently; it is recorded and replayed after
        // the current one.
        if (_isLoading)
        {
            _loadDeferred = true;
            return;
        }

        _isLoading = true;
        try
        {
            await loadCore();
            // Several requests during one load collapse into a single extra run; loops until no
            // request arrived.
            while (_loadDeferred)
            {
                _loadDeferred = false;
                await loadCore();
            }
        }
        finally
        {
            _isLoading = false;
        }
    }

    protected ISet<int> CollapsedGroups { get; } = new HashSet<int>();

    /// <summary>
    /// Returns true when the group is now collapsed, false when it was expanded again.
    /// </summary>
    protected bool ToggleGroup(int playlistId)
    {
        if (!CollapsedGroups.Remove(playlistId))
        {
            CollapsedGroups.Add(playlistId);
            return true;
        }

        return false;
    }
}
