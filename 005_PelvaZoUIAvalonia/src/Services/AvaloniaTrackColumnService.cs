/*
 * Holds a fixed catalogue of track-list columns and the user's ordered list of active column ids.
 * Each column carries a binding path, a width, a category and, optionally, sort metadata. The
 * constructor loads the active list from a JSON array of id strings. If the file is missing, empty
 * or unreadable, it uses the four default ids. Each toggle, replacement or reset first writes the
 * whole list back to the file and then raises ColumnsChanged. ActiveColumns resolves ids against
 * the catalogue on every read, so ids the catalogue lacks are kept in the list but produce no
 * column.
 */
using System.Text.Json;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Columns;

namespace PelvaZo.UI.Avalonia.Services;

/// <summary>
/// Avalonia implementation of ITrackColumnService.
/// Defines all available columns (with sort metadata) and persists
/// the user's active/ordered column selection to a JSON file.
/// </summary>
public sealed class AvaloniaTrackColumnService : ITrackColumnService, ITrackColumnServiceContract
{
    /// <summary>
    /// Used when nothing is loaded and on reset. These ids match the four catalogue entries marked
    /// IsDefault, though IsDefault itself is not read anywhere here.
    /// </summary>
    private static readonly string[] _defaultOrder =
        ["Title", "Artist", "Album", "Duration"];

    /// <summary>
    /// AllColumns and QuickColumns return columns in this order. Entries with SortBy null (Genre,
    /// SkipRate, CompletionRate) have no sort label. SortNaturallyDescending true goes with a ↓
    /// label, as for Duration, Year and Plays.
    /// </summary>
    private static readonly IReadOnlyList<TrackColumnDefinition> _all = new List<TrackColumnDefinition>
    {
        new()
        {
            // Id is what the settings file stores and what every lookup compares, using ordinal
            // case-sensitive string equality. BindingPath may differ from Id; for example,
            // Duration binds to DurationFormatted.
            Id = "Title", Header = "Title", BindingPath = "Title", DefaultWidth = 280,
            Category = ColumnCategory.Core, IsDefault = true,
            SortBy = SortOption.Title, SortLabel = "Sort: Title ↑", SortNaturallyDescending = false
        },
        new()
        {
            Id = "Artist", Header = "Artist", BindingPath = "Artist", DefaultWidth = 180,
            Category = ColumnCategory.Core, IsDefault = true,
            SortBy = SortOption.Artist, SortLabel = "Sort: Artist ↑", SortNaturallyDescending = false
        },
        new()
        {
            Id = "Album", Header = "Album", BindingPath = "Album", DefaultWidth = 180,
            Category = ColumnCategory.Core, IsDefault = true,
            SortBy = SortOption.Album, SortLabel = "Sort: Album ↑", SortNaturallyDescending = false
        },
        new()
        {
            Id = "Duration", Header = "Duration", BindingPath = "DurationFormatted", DefaultWidth = 70,
            Category = ColumnCategory.Core, IsDefault = true,
            SortBy = SortOption.Duration, SortLabel = "Sort: Duration ↓", SortNaturallyDescending = true
        },

        new()
        {
            Id = "AlbumArtist", Header = "Album Artist", BindingPath = "AlbumArtist", DefaultWidth = 160,
            Category = ColumnCategory.Metadata,
            SortBy = SortOption.AlbumArtist, SortLabel = "Sort: Album Artist ↑", SortNaturallyDescending = false
        },
        new()
        {
            Id = "Year", Header = "Year", BindingPath = "Year", DefaultWidth = 60,
            Category = ColumnCategory.Metadata, IsQuick = true,
            SortBy = SortOption.Year, SortLabel = "Sort: Year ↓", SortNaturallyDescending = true
        },
        new()
        {
            Id = "TrackNumber", Header = "Track #", BindingPath = "TrackNumber", DefaultWidth = 60,
            Category = ColumnCategory.Metadata,
            SortBy = SortOption.TrackNumber, SortLabel = "Sort: Track # ↑", SortNaturallyDescending = false
        },
        new()
        {
            Id = "DiscNumber", Header = "Disc #", BindingPath = "DiscNumber", DefaultWidth = 55,
            Category = ColumnCategory.Metadata,
            SortBy = SortOption.DiscNumber, SortLabel = "Sort: Disc # ↑", SortNaturallyDescending = false
        },
        new()
        {
            Id = "Genre", Header = "Genre", BindingPath = "Genre", DefaultWidth = 140,
            Category = ColumnCategory.Metadata, IsQuick = true,
            SortBy = null
        },
        new()
        {
            Id = "DateAdded", Header = "Date Added", BindingPath = "DateAdded", DefaultWidth = 110,
            Category = ColumnCategory.Metadata,
            SortBy = SortOption.DateAdded, SortLabel = "Sort: Date Added ↓", SortNaturallyDescending = true
        },

        new()
        {
            Id = "PlayCount", Header = "Plays", BindingPath = "PlayCount", DefaultWidth = 60,
            Category = ColumnCategory.Playback, IsQuick = true,
            SortBy = SortOption.PlayCount, SortLabel = "Sort: Plays ↓", SortNaturallyDescending = true,
            Description = "Total number of times played"
        },
        new()
        {
            Id = "SkipCount", Header = "Skips", BindingPath = "SkipCount", DefaultWidth = 60,
            Category = ColumnCategory.Playback, IsQuick = true,
            SortBy = SortOption.SkipCount, SortLabel = "Sort: Skips ↓", SortNaturallyDescending = true,
            Description = "Total number of times skipped"
        },
        new()
        {
            Id = "LastPlayed", Header = "Last Played", BindingPath = "LastPlayedFormatted", DefaultWidth = 110,
            Category = ColumnCategory.Playback, IsQuick = true,
            SortBy = SortOption.LastPlayed, SortLabel = "Sort: Last Played ↓", SortNaturallyDescending = true
        },
        new()
        {
            Id = "Rating", Header = "Rating", BindingPath = "UserRating", DefaultWidth = 65,
            Category = ColumnCategory.Playback, IsQuick = true,
            SortBy = SortOption.Rating, SortLabel = "Sort: Rating ↓", SortNaturallyDescending = true
        },
        new()
        {
            Id = "CompletedCount", Header = "Completed", BindingPath = "CompletedCount", DefaultWidth = 90,
            Category = ColumnCategory.Playback,
            SortBy = SortOption.CompletedCount, SortLabel = "Sort: Completed ↓", SortNaturallyDescending = true,
            Description = "Times played to completion"
        },
        new()
        {
            Id = "SkipRate", Header = "Skip Rate", BindingPath = "SkipRate", DefaultWidth = 80,
            Category = ColumnCategory.Playback,
            SortBy = null,
            Description = "Skips ÷ plays"
        },
        new()
        {
            Id = "CompletionRate", Header = "Completion", BindingPath = "CompletionRate", DefaultWidth = 90,
            Category = ColumnCategory.Playback,
            SortBy = null,
            Description = "Completions ÷ plays"
        },
        new()
        {
            Id = "TotalListenTime", Header = "Listen Time", BindingPath = "TotalListenTime", DefaultWidth = 100,
            Category = ColumnCategory.Playback,
            SortBy = SortOption.TotalListenTime, SortLabel = "Sort: Listen Time ↓", SortNaturallyDescending = true,
            Description = "Cumulative time listened"
        },

        new()
        {
            Id = "Bpm", Header = "BPM", BindingPath = "BpmFormatted", DefaultWidth = 60,
            Category = ColumnCategory.Audio, IsQuick = true,
            SortBy = SortOption.Bpm, SortLabel = "Sort: BPM ↑", SortNaturallyDescending = false
        },
        new()
        {
            Id = "Energy", Header = "Energy", BindingPath = "EnergyFormatted", DefaultWidth = 65,
            Category = ColumnCategory.Audio,
            SortBy = SortOption.Energy, SortLabel = "Sort: Energy ↓", SortNaturallyDescending = true,
            Description = "Energy level 0–100"
        },

        new()
        {
            Id = "FileFormat", Header = "Format", BindingPath = "FileFormat", DefaultWidth = 65,
            Category = ColumnCategory.File,
            SortBy = SortOption.FileFormat, SortLabel = "Sort: Format ↑", SortNaturallyDescending = false
        },
        new()
        {
            Id = "Bitrate", Header = "Bitrate", BindingPath = "BitrateFormatted", DefaultWidth = 80,
            Category = ColumnCategory.File,
            SortBy = SortOption.Bitrate, SortLabel = "Sort: Bitrate ↓", SortNaturallyDescending = true
        },
        new()
        {
            Id = "FileSize", Header = "Size", BindingPath = "FileSizeFormatted", DefaultWidth = 75,
            Category = ColumnCategory.File,
            SortBy = SortOption.FileSize, SortLabel = "Sort: Size ↓", SortNaturallyDescending = true
        },
        new()
        {
            Id = "SampleRate", Header = "Sample Rate", BindingPath = "SampleRateFormatted", DefaultWidth = 90,
            Category = ColumnCategory.File,
            SortBy = SortOption.SampleRate, SortLabel = "Sort: Sample Rate ↓", SortNaturallyDescending = true
        },
    };

    private readonly string _settingsPath;
    /// <summary>
    /// Ordered active ids, where list order is display order. The list can hold duplicates or
    /// unknown ids if they came from the file or were toggled on.
    /// </summary>
    private List<string> _activeIds;

    /// <summary>
    /// Raised after the save attempt, whether or not the write succeeded.
    /// </summary>
    public event EventHandler? ColumnsChanged;

    /// <inheritdoc />
    public IReadOnlyList<TrackColumnDefinition> AllColumns => _all;

    /// <inheritdoc />
    public IReadOnlyList<TrackColumnDefinition> QuickColumns =>
        _all.Where(c => c.IsQuick).ToList();

    /// <inheritdoc />
    public IReadOnlyList<TrackColumnDefinition> ActiveColumns =>
        _activeIds.Select(id => _all.FirstOrDefault(c => c.Id == id))
                  .OfType<TrackColumnDefinition>()
                  .ToList();

    /// <summary>
    /// Reads the settings file synchronously during construction. The path comes from the storage
    /// profile and stays fixed for the service's lifetime.
    /// </summary>
    public AvaloniaTrackColumnService(AppStorageProfile storageProfile)
    {
        _settingsPath = storageProfile.TrackColumnsPath;
        _activeIds = Load();
    }

    /// <inheritdoc />
    public bool IsColumnActive(string columnId) => _activeIds.Contains(columnId);

    /// <inheritdoc />
    public void ToggleColumn(string columnId)
    {
        // Removing drops only the first occurrence, so an id listed twice in the file stays active
        // after one toggle. Adding appends at the end, so the column appears last. Unknown ids are
        // appended as well and resolve to nothing in ActiveColumns.
        if (_activeIds.Contains(columnId))
            _activeIds.Remove(columnId);
        else
            _activeIds.Add(columnId);

        // Persisting happens before notifying, so a listener that rebuilds its view reads the
        // already updated list.
        Save();
        ColumnsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void SetActiveColumns(IEnumerable<string> orderedIds)
    {
        // Filter to only known IDs
        var validIds = orderedIds.Where(id => _all.Any(c => c.Id == id)).ToList();
        // If no known ids remain, the call is ignored: no save, no event, and the current
        // selection stays. For example, ["Foo"] changes nothing, while ["Foo", "Year"] becomes
        // ["Year"].
        if (validIds.Count == 0) return;

        // The filter keeps duplicates, so ["Year", "Year"] is stored as given and shows the column
        // twice.
        _activeIds = validIds;
        Save();
        ColumnsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void ResetToDefaults()
    {
        // A fresh copy is needed because ToggleColumn mutates _activeIds in place, and that must
        // never reach the static default array.
        _activeIds = _defaultOrder.ToList();
        Save();
        ColumnsChanged?.Invoke(this, EventArgs.Empty);
    }

    private List<string> Load()
    {
        try
        {
            // A missing file is the normal first-run case and goes straight to the defaults.
            if (File.Exists(_settingsPath))
            {
                // Anything other than a JSON array of strings throws here and is caught below.
                var ids = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_settingsPath));
                // A file containing null or an empty array also falls through to the defaults, so
                // the loaded list is never empty.
                if (ids is { Count: > 0 })
                    return ids;
            }
        }
        catch
        {
            // Fall back to defaults on any read/parse error
        }

        // Returns a new list on each call for the same reason as in ResetToDefaults.
        return _defaultOrder.ToList();
    }

    private void Save()
    {
        try
        {
            // The parent folder is created first so the first save on a fresh profile can succeed.
            // GetDirectoryName yields null for a root path, in which case nothing is created.
            var dir = Path.GetDirectoryName(_settingsPath);
            if (dir is not null) Directory.CreateDirectory(dir);
            // Overwrites the file with the complete current list. Any failure is swallowed, so the
            // in-memory change and the event still go ahead.
            File.WriteAllText(_settingsPath, JsonSerializer.Serialize(_activeIds));
        }
        catch
        {
            // Fail silently — column preferences are non-critical
        }
    }
}
