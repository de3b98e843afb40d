using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace PelvaZo.UI.Avalonia.Converters;

/// <summary>
/// Converts a UTC <see cref="DateTime"/> to the local timezone for display.
/// Returns null when the value is not a DateTime.
/// </summary>
public sealed class UtcToLocalDateTimeConverter : IValueConverter
{
    public static readonly UtcToLocalDateTimeConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Times saved with a Local kind are relabelled as UTC, not converted, so they shift by the
        // local offset.
        if (value is not DateTime dt) return null;
        // Treat Unspecified/Local as UTC
        return DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime();
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
