/*
 * Turns raw track numbers into short display strings, using an em dash where no value applies.
 */
namespace PelvaZo.Presentation.ViewModels;

public static class TrackDisplayFormatter
{
    public static string FormatDuration(TimeSpan duration)
    {
        // For example, 3725 s gives "1:02:05" and 65 s gives "1:05"; minutes are unpadded below an
        // hour.
        return duration.TotalHours >= 1
            ? duration.ToString("h\\:mm\\:ss")
            : duration.ToString("m\\:ss");
    }

    public static string FormatDurationOrDash(int? durationMs)
    {
        // Null, zero and negative durations all show the dash.
        return durationMs is > 0
            ? FormatDuration(TimeSpan.FromMilliseconds(durationMs.Value))
            : "—";
    }

    public static string FormatPercentage(int value, int total)
    {
        if (total <= 0)
            return "—";

        // Math.Round defaults to round-half-to-even, so 1 of 8 (12.5) shows "12%" while 3 of 8
        // (37.5) shows "38%".
        return $"{(int)Math.Round((double)value * 100 / total)}%";
    }

    public static string FormatFileSize(long bytes)
    {
        // Units are powers of 1024. For example, 1536 bytes shows "1.5 KB", and 1024 shows "1 KB"
        // because the format drops a zero decimal.
        return bytes switch
        {
            >= 1_073_741_824 => $"{bytes / (double)1_073_741_824:0.#} GB",
            >= 1_048_576 => $"{bytes / (double)1_048_576:0.#} MB",
            >= 1_024 => $"{bytes / (double)1_024:0.#} KB",
            _ => $"{bytes} B"
        };
    }
}
