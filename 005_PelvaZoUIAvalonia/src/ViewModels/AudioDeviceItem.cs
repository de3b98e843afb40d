namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>An audio output device as the settings' device list shows it.</summary>
public record AudioDeviceItem(string Id, string Name);
