using System.Diagnostics;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.UI.Avalonia.Platform.Linux;

/// <summary>The desktop's file manager and browser, reached through xdg-open.</summary>
public sealed class LinuxPlatformShell : IPlatformShell
{
    /// <summary>Opens the folder that holds a file, or the folder itself.</summary>
    public void RevealInFileManager(string path) =>
        Open(Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path);

    public void OpenUrl(string url) => Open(url);

    public string GetShellExecutable() => "/bin/sh";

    private static void Open(string target)
    {
        var start = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
        start.ArgumentList.Add(target);
        Process.Start(start)?.Dispose();
    }
}
