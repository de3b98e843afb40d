namespace PelvaZo.UI.Avalonia.Services;

/// <summary>
/// Appends exceptions that UI handlers catch to crash.log in the storage profile's log folder;
/// before startup has set the folder, and on any write failure, nothing is written.
/// </summary>
public static class CrashLog
{
    public static string? Directory { get; set; }

    public static void Write(string context, Exception exception)
    {
        if (Directory is null)
            return;
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            File.AppendAllText(Path.Combine(Directory, "crash.log"),
                $"{DateTime.UtcNow:O} {context}{Environment.NewLine}{exception}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
