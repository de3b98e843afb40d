/*
 * Serializes a list of tracks into M3U or PLS playlist text and returns it as UTF-8 bytes with a
 * byte-order mark. ParseFormat maps a user string to the format enum. Render writes the header,
 * one block per track and, for PLS, a closing entry count.
 */
using System.Text;
using System.Text.RegularExpressions;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playlists;

public static class PlaylistExportRenderer
{
    /// <summary>
    /// Input is trimmed and lowercased, so " M3U8 " gives M3u; null reaches the discard arm and
    /// throws.
    /// </summary>
    public static PlaylistExportFormat ParseFormat(string format) => format?.Trim().ToLowerInvariant() switch
    {
        "m3u" or "m3u8" => PlaylistExportFormat.M3u,
        "pls" => PlaylistExportFormat.Pls,
        _ => throw new ArgumentException("Unsupported playlist format.", nameof(format))
    };

    public static ReadOnlyMemory<byte> Render(IReadOnlyList<PlaylistExportTrack> tracks, PlaylistExportFormat format, string destinationPath, bool relativePaths)
    {
        if (!Enum.IsDefined(format))
        {
            throw new ArgumentException("Unsupported playlist format.", nameof(format));
        }
        string directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath))!;
        StringBuilder sb = new();
        sb.AppendLine(format == PlaylistExportFormat.Pls ? "[playlist]" : "#EXTM3U");
        for (int i = 0; i < tracks.Count; i++)
        {
            PlaylistExportTrack track = tracks[i];
            // Each path must fit on one line, so line breaks cause a throw; titles instead have
            // line breaks collapsed to spaces.
            if (track.FilePath.Contains('\r') || track.FilePath.Contains('\n'))
            {
                throw new ArgumentException("A track path contains a line break and cannot be exported.");
            }
            string location = relativePaths ? Path.GetRelativePath(directory, track.FilePath) : track.FilePath;
            // With an empty artist, " - Song" trims to "Song".
            string title = Regex.Replace((track.Artist + " - " + track.Title).Trim(' ', '-'), "[\\r\\n]+", " ");
            // A null duration gives 0; division truncates, so 2999 ms becomes 2.
            int seconds = (track.DurationMs ?? 0) / 1000;
            if (format == PlaylistExportFormat.Pls)
            {
                // PLS keys are numbered from 1.
                int n = i + 1;
                sb.AppendLine($"File{n}={location}");
                sb.AppendLine($"Title{n}={title}");
                sb.AppendLine($"Length{n}={seconds}");
            }
            else
            {
                sb.AppendLine($"#EXTINF:{seconds},{title}");
                sb.AppendLine(location);
            }
        }
        if (format == PlaylistExportFormat.Pls)
        {
            sb.AppendLine($"NumberOfEntries={tracks.Count}");
            sb.AppendLine("Version=2");
        }
        return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
    }
}
