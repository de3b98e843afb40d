/*
 * A passive queue row that marks where unplayed items begin and shows how many remain; its current
 * and played flags are fixed false, so row styling treats it as neither.
 */
using System.Globalization;

namespace PelvaZo.Presentation.ViewModels;

public sealed class QueueUpNextSeparatorViewModel
{
    public QueueUpNextSeparatorViewModel(int remainingCount)
    {
        RemainingCount = remainingCount;
    }

    public int RemainingCount { get; }

    public string Label => string.Create(CultureInfo.CurrentCulture, $"▸ Up Next ({RemainingCount})");

    public bool IsCurrentItem => false;

    public bool IsPlayed => false;
}
