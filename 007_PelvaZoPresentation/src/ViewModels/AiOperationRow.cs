/*
 * Holds the display state of one background-operation row. Its text fields default to a dash or
 * "Idle", its flags choose which control buttons appear, and its optional commands are assigned by
 * the owning view model after construction. The [ObservableProperty] fields generate notifying
 * properties, so updates made from outside refresh any bound view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;

namespace PelvaZo.Presentation.ViewModels;

public partial class AiOperationRow : ObservableObject
{
    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string statusLabel = "Idle";

    [ObservableProperty]
    private bool isActive;

    [ObservableProperty]
    private string currentItem = "—";

    [ObservableProperty]
    private string progressText = "—";

    [ObservableProperty]
    private string completedText = "—";

    [ObservableProperty]
    private string elapsedText = "—";

    [ObservableProperty]
    private bool showRestartButton;

    [ObservableProperty]
    private bool showPauseButton;

    [ObservableProperty]
    private bool showResumeButton;

    [ObservableProperty]
    private bool showForceResumeButton;

    [ObservableProperty]
    private string capStatusText = string.Empty;

    public ICommand? RestartCommand { get; set; }
    public ICommand? PauseCommand { get; set; }
    public ICommand? ResumeCommand { get; set; }
    public ICommand? ForceResumeCommand { get; set; }
}
