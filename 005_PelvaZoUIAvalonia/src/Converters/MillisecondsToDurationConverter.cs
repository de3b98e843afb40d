/*
 * Formats an int or long millisecond count as a clock-style duration and shows a dash for any
 * other value; it converts one way only.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace PelvaZo.UI.Avalonia.Converters;

public sealed class MillisecondsToDurationConverter : IValueConverter
{
    public static readonly MillisecondsToDurationConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        int? milliseconds = value switch
        {
            int i  => i,
            long l => (int)l,
            _      => null
        };

        if (!milliseconds.HasValue) return "-";

        var ts = TimeSpan.FromMilliseconds(milliseconds.Value);
        // From one hour up, total hours lead and do not wrap at 24, so 3,725,000 ms gives 1:02:05;
        // below an hour, 65,000 ms gives 1:05.
        return ts.TotalHours >= 1
            ? $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}"
            : $"{ts.Minutes}:{ts.Seconds:D2}";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
