using System.Windows;
using System.Windows.Threading;

namespace PelvaZo.UI.Views;

/// <summary>
/// Lightweight startup window shown by Host.RunAppAsync while the
/// host pipeline (config validation, load, frameworks, Velopack
/// install hook, update check, API server, connector start) runs in
/// the background. Replaced by MainWindow once the host signals
/// ApplicationStarted.
/// </summary>
public partial class SplashWindow : Window
{
    /// <summary>
    /// Index is step minus 1; steps beyond 10 keep showing the last label.
    /// </summary>
    private static readonly string[] StepLabels =
    [
        "Tuning up…",            // 1 ConfigureServices (pre-window steps)
        "Checking the setlist…",  // 2 ValidateConfiguration
        "Backing up the score…",  // 3 CreateBackups (pre-window step)
        "Harmonizing the schema…",// 4 EnsureEmbeddingColumns
        "Quantizing the database…",// 5 UpgradeDatabaseAsync + MigrateAsync
        "Loading your groove…",  // 6 LoadAndConfigureAsync
        "Warming up the reverb…",// 7 ConfigureFrameworksAsync
        "Cueing the first track…",// 8 InstallVelopackHooks/UpdateCheck
        "Bringing the band onstage…",// 9 ApiServer
        "Ready to jam!"              // 10 Connectors — splash stays until MainWindow replaces it
    ];

    public SplashWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Updates the visible status text. Safe to call from any thread —
    /// marshals to the dispatcher.
    /// </summary>
    public Task UpdateStatusAsync(string message, int? currentStep = null, int? totalSteps = null)
        => Dispatcher.InvokeAsync(() => UpdateStatus(message, currentStep, totalSteps), DispatcherPriority.Background).Task;

    private void UpdateStatus(string message, int? currentStep, int? totalSteps)
    {
        StatusTextBlock.Text = message;

        // Both step and a positive total are required; otherwise the bar falls back to
        // indeterminate.
        if (currentStep is { } step &&
            totalSteps is { } total and > 0)
        {
            // Out-of-range steps are clamped, for example step 12 of 10 shows 100%, and step 3 of
            // 10 shows 30% with "Backing up the score…".
            var clamped = Math.Clamp(step, 0, total);
            StartupProgressBar.IsIndeterminate = false;
            StartupProgressBar.Value = total == 0 ? 0d : 100d * clamped / total;
            // Step 0 clamps to index 0, so it shows the first label at 0%.
            var labelIndex = Math.Clamp(clamped - 1, 0, StepLabels.Length - 1);
            StatusDetailTextBlock.Text = StepLabels[labelIndex];
        }
        else
        {
            StartupProgressBar.IsIndeterminate = true;
            StartupProgressBar.Value = 0;
            StatusDetailTextBlock.Text = "Warming up…";
        }
    }
}
