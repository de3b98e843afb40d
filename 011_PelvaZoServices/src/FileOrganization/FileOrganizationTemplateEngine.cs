using System.Text.RegularExpressions;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.FileOrganization;

/// <summary>
/// Renders a track's relative path from a template such as
/// "{AlbumArtist}/{Album}/{TrackNumber:00} - {Title}{Ext}": "/" or "\" separate folders, a number
/// token takes a zero-padding format after a colon, and each tag value becomes one safe name.
/// </summary>
public sealed partial class FileOrganizationTemplateEngine : IFileOrganizationTemplateEngine
{
    private static readonly string[] Tokens =
        ["{Artist}", "{AlbumArtist}", "{Album}", "{Title}", "{TrackNumber}", "{DiscNumber}", "{Year}", "{Ext}"];

    [GeneratedRegex(@"\{(\w+)(?::(0+))?\}")]
    private static partial Regex TokenPattern();

    public string RenderPath(Track track, string template) =>
        SanitizePath(TokenPattern().Replace(template, m => Value(track, m.Groups[1].Value, m.Groups[2].Value) is { } value
            // Separators inside a tag value (such as "AC/DC") must not open a folder.
            ? value.Replace('/', '_').Replace('\\', '_')
            : m.Value));

    /// <summary>
    /// Each folder and file name loses the characters no file system takes, its trailing dots and
    /// spaces, and "." or ".." parts; empty names are dropped.
    /// </summary>
    public string SanitizePath(string path)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"|?*").ToHashSet();
        var parts = path.Split('/', '\\')
            .Select(part => new string(part.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' '))
            .Where(part => part.Length > 0);
        return string.Join(Path.DirectorySeparatorChar, parts);
    }

    public IReadOnlyList<string> GetSupportedTokens() => Tokens;

    public IReadOnlyList<FileOrganizationPreset> GetPresets() =>
    [
        new("Album artist / Album / Track", "{AlbumArtist}/{Album}/{TrackNumber:00} - {Title}{Ext}"),
        new("Album artist / Year - Album / Track", "{AlbumArtist}/{Year} - {Album}/{TrackNumber:00} - {Title}{Ext}"),
        new("Artist - Title", "{Artist} - {Title}{Ext}"),
    ];

    public bool ValidateTemplate(string template, out string? error)
    {
        var unknown = TokenPattern().Matches(template ?? "").Select(m => "{" + m.Groups[1].Value + "}")
            .FirstOrDefault(token => !Tokens.Contains(token));
        error = string.IsNullOrWhiteSpace(template) ? "The template is empty."
            : unknown is not null ? "Unknown token " + unknown + "."
            : !template.Contains("{Title}") ? "The template needs {Title}."
            : null;
        return error is null;
    }

    private static string? Value(Track track, string token, string padding) => token switch
    {
        "Artist" => track.Artist ?? "Unknown Artist",
        "AlbumArtist" => track.AlbumArtist ?? track.Artist ?? "Unknown Artist",
        "Album" => track.Album ?? "Unknown Album",
        "Title" => track.Title ?? Path.GetFileNameWithoutExtension(track.FilePath),
        "TrackNumber" => track.TrackNumber?.ToString(padding) ?? "",
        "DiscNumber" => track.DiscNumber?.ToString(padding) ?? "",
        "Year" => track.Year?.ToString() ?? "",
        "Ext" => Path.GetExtension(track.FilePath),
        _ => null,
    };
}
