/*
 * Shows startup progress on a splash window: callers on any thread post a message with optional
 * step counts, which are marshalled to the UI thread and shown either as a percentage with a step
 * label or as an indeterminate bar.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelvaZo.UI.Avalonia.Views;

public partial class SplashWindow : Window
{
    private static readonly string[] StepLabels =
    [
        "Tuning up…",
        "Checking the setlist…",
        "Backing up the score…",
        "Harmonizing the schema…",
        "Quantizing the database…",
        "Loading your groove…",
        "Warming up the reverb…",
        "Cueing the first track…",
        "Bringing the band onstage…",
        "Ready to jam!",
    ];

    public SplashWindow() => InitializeComponent();

    /// <summary>
    /// The returned task completes once the dispatcher has run the update.
    /// </summary>
    public Task UpdateStatusAsync(string message, int? currentStep = null, int? totalSteps = null)
        => global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => UpdateStatus(message, currentStep, totalSteps)).GetTask();

    private void UpdateStatus(string message, int? currentStep, int? totalSteps)
    {
        if (currentStep is not null && totalSteps is > 0)
        {
            var total = totalSteps.Value;
            var current = Math.Clamp(currentStep.Value, 0, total);

            StartupProgressBar.IsIndeterminate = false;
            StartupProgressBar.Value = total == 0 ? 0d : 100d * current / total;
            // Steps are one-based, so step 3 of 10 gives a 30% bar and label index 2; step 0 and
            // steps past ten clamp to the first and last labels.
            var stepLabelIndex = Math.Clamp(current - 1, 0, StepLabels.Length - 1);
            StatusTextBlock.Text = StepLabels[stepLabelIndex];
            StatusDetailTextBlock.Text = message;
            return;
        }

        // Reached when the step is missing or the total is missing or not positive.
        StartupProgressBar.IsIndeterminate = true;
        StartupProgressBar.Value = 0;
        StatusTextBlock.Text = "Warming up…";
        StatusDetailTextBlock.Text = message;
    }
}
