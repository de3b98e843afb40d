/*
 * Immutable records pairing a value with its display label.
 */
namespace PelvaZo.UI.ViewModels;

public record AudioDeviceItem(string Id, string Name);
public record BackupDayOption(int Value, string Label);
