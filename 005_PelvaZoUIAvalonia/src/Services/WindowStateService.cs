using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using PelvaZo.Domain.Models;

namespace PelvaZo.UI.Avalonia.Services;

/// <summary>
/// Remembers the position and size of each kind of window (keyed by its type name) in the storage
/// profile's window-sizes file.
/// </summary>
public sealed class WindowStateService(AppStorageProfile storageProfile)
{
    private sealed record Placement(int X, int Y, double Width, double Height);

    private readonly string _path = storageProfile.WindowSizesPath;

    public void SaveState(Window window)
    {
        var all = Load();
        all[window.GetType().Name] = new Placement(window.Position.X, window.Position.Y, window.Width, window.Height);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(all));
        }
        catch (IOException)
        {
            // Window placement is a convenience; a failed save keeps the defaults next time.
        }
    }

    /// <summary>Applies the saved placement; false when this kind of window has none.</summary>
    public bool RestoreState(Window window)
    {
        if (!Load().TryGetValue(window.GetType().Name, out var placement))
            return false;
        window.Width = placement.Width;
        window.Height = placement.Height;
        window.Position = new PixelPoint(placement.X, placement.Y);
        return true;
    }

    private Dictionary<string, Placement> Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<Dictionary<string, Placement>>(File.ReadAllText(_path)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
        }
        return [];
    }
}
