/*
 * Loads the image file named by a bound path string and yields null, not an exception, for an
 * empty path, a missing file or a failed load.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace PelvaZo.UI.Avalonia.Converters;

public sealed class StringToImageConverter : IValueConverter
{
    public static readonly StringToImageConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrEmpty(path))
            return null;

        if (!File.Exists(path))
            return null;

        // Any load error, including the file disappearing after the existence check, becomes null.
        try { return new Bitmap(path); }
        catch { return null; }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
