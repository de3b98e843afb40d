using System.Diagnostics;

namespace PelvaZo.Tests.Playback;

/// <summary>
/// Makes short audio files with sox in a temporary folder that is removed on dispose.
/// </summary>
public sealed class GeneratedAudio : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("pelvazo-audio-").FullName;

    /// <summary>
    /// Runs sox with "-n [format options] FILE [effects]" and returns the file's path.
    /// </summary>
    public string Make(string fileName, string format, string effects)
    {
        var path = Path.Combine(Folder, fileName);
        using var sox = Process.Start(new ProcessStartInfo("sox", $"-n {format} \"{path}\" {effects}")
        {
            RedirectStandardError = true,
        })!;
        var error = sox.StandardError.ReadToEnd();
        sox.WaitForExit();
        Assert.True(sox.ExitCode == 0, error);
        return path;
    }

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
