/*
 * Keeps the user's chosen track-list columns, as an ordered list of column ids, and persists it as
 * a JSON string array at the storage profile's track-columns path. A fixed static catalogue
 * describes every known column: header, binding path, width, category and sort behaviour. The
 * constructor loads the saved ids once. Every mutator then replaces or edits the in-memory list,
 * writes it back with Save, and raises ColumnsChanged so views rebuild from ActiveColumns. Load
 * and Save both log failures and never throw, so a broken settings file falls back to the default
 * layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Columns;
using Serilog;

namespace PelvaZo.UI.Services
{
    public sealed class TrackColumnService : ITrackColumnService, ITrackColumnServiceContract
    {
        /// <summary>
        /// Catalogue of every column the grid can show. The list order here is the order AllColumns
        /// and QuickColumns report. SortNaturallyDescending marks columns whose first sort runs
        /// high-to-low, matching the arrow in SortLabel. Entries with SortBy = null carry no sort
        /// option of their own.
        /// </summary>
        private static readonly IReadOnlyList<TrackColumnDefinition> _all =
            new List<TrackColumnDefinition>
            {
                // ── Core (always on by default) ──────────────────────────────
                new() { Id = "Title",       Header = "Title",       BindingPath = "DisplayTitle",        DefaultWidth = 280, Category = ColumnCategory.Core,        IsDefault = true,  SortBy = SortOption.Title,          SortLabel = "Sort: Title ↑",      SortNaturallyDescending = false },
                new() { Id = "Artist",      Header = "Artist",      BindingPath = "Artist",              DefaultWidth = 180, Category = ColumnCategory.Core,        IsDefault = true,  SortBy = SortOption.Artist,         SortLabel = "Sort: Artist ↑",     SortNaturallyDescending = false },
                new() { Id = "Album",       Header = "Album",       BindingPath = "Album",               DefaultWidth = 180, Category = ColumnCategory.Core,        IsDefault = true,  SortBy = SortOption.Album,          SortLabel = "Sort: Album ↑",      SortNaturallyDescending = false },
                new() { Id = "Duration",    Header = "Duration",    BindingPath = "DurationFormatted",   DefaultWidth = 70,  Category = ColumnCategory.Core,        IsDefault = true,  SortBy = SortOption.Duration,   SortLabel = "Sort: Duration ↓",   SortNaturallyDescending = true  },

                // ── Metadata ────────────────────────────────────────────────
                new() { Id = "AlbumArtist",  Header = "Album Artist", BindingPath = "AlbumArtist",    DefaultWidth = 160, Category = ColumnCategory.Metadata,    SortBy = SortOption.AlbumArtist,    SortLabel = "Sort: Album Artist ↑", SortNaturallyDescending = false },
                new() { Id = "Year",         Header = "Year",         BindingPath = "Year",            DefaultWidth = 60,  Category = ColumnCategory.Metadata,    IsQuick = true,  SortBy = SortOption.Year,         SortLabel = "Sort: Year ↓",       SortNaturallyDescending = true  },
                new() { Id = "TrackNumber",  Header = "Track #",      BindingPath = "TrackNumber",      DefaultWidth = 60,  Category = ColumnCategory.Metadata,    SortBy = SortOption.TrackNumber,    SortLabel = "Sort: Track # ↑",    SortNaturallyDescending = false },
                new() { Id = "DiscNumber",   Header = "Disc #",       BindingPath = "DiscNumber",       DefaultWidth = 55,  Category = ColumnCategory.Metadata,    SortBy = SortOption.DiscNumber,    SortLabel = "Sort: Disc # ↑",     SortNaturallyDescending = false },
                new() { Id = "Genre",        Header = "Genre",        BindingPath = "Genre",           DefaultWidth = 140, Category = ColumnCategory.Metadata,    IsQuick = true                    },
                new() { Id = "DateAdded",    Header = "Date Added",   BindingPath = "DateAdded",       DefaultWidth = 110, Category = ColumnCategory.Metadata,    SortBy = SortOption.DateAdded, SortLabel = "Sort: Date Added ↓", SortNaturallyDescending = true  },

                // ── Playback ────────────────────────────────────────────────
                new() { Id = "PlayCount",      Header = "Plays",       BindingPath = "PlayCount",            DefaultWidth = 60,  Category = ColumnCategory.Playback, IsQuick = true,
                        SortBy = SortOption.PlayCount,       SortLabel = "Sort: Plays ↓",       SortNaturallyDescending = true,
                        Description = "Total number of times played" },
                new() { Id = "SkipCount",      Header = "Skips",       BindingPath = "SkipCount",            DefaultWidth = 60,  Category = ColumnCategory.Playback, IsQuick = true,
                        SortBy = SortOption.SkipCount,        SortLabel = "Sort: Skips ↓",        SortNaturallyDescending = true,
                        Description = "Total number of times skipped" },
                new() { Id = "LastPlayed",     Header = "Last Played", BindingPath = "LastPlayedFormatted",  DefaultWidth = 110, Category = ColumnCategory.Playback, IsQuick = true,
                        SortBy = SortOption.LastPlayed,      SortLabel = "Sort: Last Played ↓", SortNaturallyDescending = true  },
                new() { Id = "Rating",         Header = "Rating",      BindingPath = "UserRating",           DefaultWidth = 65,  Category = ColumnCategory.Playback, IsQuick = true,
                        SortBy = SortOption.Rating,           SortLabel = "Sort: Rating ↓",      SortNaturallyDescending = true  },
                new() { Id = "CompletedCount", Header = "Completed",   BindingPath = "CompletedCount",       DefaultWidth = 90,  Category = ColumnCategory.Playback,
                        SortBy = SortOption.CompletedCount,   SortLabel = "Sort: Completed ↓",   SortNaturallyDescending = true,
                        Description = "Times played to completion" },
                new() { Id = "SkipRate",       Header = "Skip Rate",   BindingPath = "SkipRate",             DefaultWidth = 80,  Category = ColumnCategory.Playback,
                        SortBy = null, SortNaturallyDescending = false,
                        Description = "Skips ÷ plays" },
                new() { Id = "CompletionRate", Header = "Completion",  BindingPath = "CompletionRate",       DefaultWidth = 90,  Category = ColumnCategory.Playback,
                        SortBy = null, SortNaturallyDescending = false,
                        Description = "Completions ÷ plays" },
                new() { Id = "TotalListenTime", Header = "Listen Time", BindingPath = "TotalListenTime",    DefaultWidth = 100, Category = ColumnCategory.Playback,
                        SortBy = SortOption.TotalListenTime,   SortLabel = "Sort: Listen Time ↓", SortNaturallyDescending = true,
                        Description = "Cumulative time listened" },

                // ── Audio Analysis ───────────────────────────────────────────
                new() { Id = "Bpm",     Header = "BPM",    BindingPath = "BpmFormatted",    DefaultWidth = 60, Category = ColumnCategory.Audio, IsQuick = true,
                        SortBy = SortOption.Bpm, SortLabel = "Sort: BPM ↑",    SortNaturallyDescending = false },
                new() { Id = "Energy",  Header = "Energy", BindingPath = "EnergyFormatted", DefaultWidth = 65, Category = ColumnCategory.Audio,
                        SortBy = SortOption.Energy, SortLabel = "Sort: Energy ↓", SortNaturallyDescending = true,
                        Description = "Energy level 0–100" },

                // ── Technical ────────────────────────────────────────────────
                new() { Id = "FileFormat",  Header = "Format",      BindingPath = "FileFormat",           DefaultWidth = 65,  Category = ColumnCategory.File,
                        SortBy = SortOption.FileFormat,       SortLabel = "Sort: Format ↑",    SortNaturallyDescending = false },
                new() { Id = "Bitrate",     Header = "Bitrate",     BindingPath = "BitrateFormatted",     DefaultWidth = 80,  Category = ColumnCategory.File,
                        SortBy = SortOption.Bitrate,      SortLabel = "Sort: Bitrate ↓",   SortNaturallyDescending = true  },
                new() { Id = "FileSize",    Header = "Size",        BindingPath = "FileSizeFormatted",    DefaultWidth = 75,  Category = ColumnCategory.File,
                        SortBy = SortOption.FileSize,     SortLabel = "Sort: Size ↓",      SortNaturallyDescending = true  },
                new() { Id = "SampleRate",  Header = "Sample Rate", BindingPath = "SampleRateFormatted",  DefaultWidth = 90,  Category = ColumnCategory.File,
                        SortBy = SortOption.SampleRate,   SortLabel = "Sort: Sample Rate ↓", SortNaturallyDescending = true },
            };

        /// <summary>
        /// Matches the four entries flagged IsDefault above. It is used both when no usable
        /// settings file exists and by ResetToDefaults.
        /// </summary>
        private static readonly string[] _defaultOrder =
            ["Title", "Artist", "Album", "Duration"];

        /// <summary>
        /// Ordered ids as loaded or last set. They may include ids absent from the catalogue,
        /// because ToggleColumn and Load do not check them against it.
        /// </summary>
        private List<string> _activeIds;
        private readonly string _settingsPath;

        /// <summary>
        /// Raised after each successful mutation, once the new list has been passed to Save.
        /// </summary>
        public event EventHandler? ColumnsChanged;

        public IReadOnlyList<TrackColumnDefinition> AllColumns => _all;
        /// <summary>
        /// Builds a new list on every read, so callers get a snapshot of the columns flagged
        /// IsQuick.
        /// </summary>
        public IReadOnlyList<TrackColumnDefinition> QuickColumns => _all.Where(c => c.IsQuick).ToList();
        /// <summary>
        /// Resolves each stored id to its catalogue entry in stored order. Unknown ids resolve to
        /// null and OfType drops them. For example, a saved ["Title","Bogus","Year"] yields the
        /// Title and Year definitions.
        /// </summary>
        public IReadOnlyList<TrackColumnDefinition> ActiveColumns =>
            _activeIds.Select(id => _all.FirstOrDefault(c => c.Id == id))
                      .OfType<TrackColumnDefinition>()
                      .ToList();

        /// <summary>
        /// Loads from disk synchronously, so construction performs file I/O but cannot fail on a
        /// missing or corrupt file.
        /// </summary>
        public TrackColumnService(AppStorageProfile storageProfile)
        {
            _settingsPath = storageProfile.TrackColumnsPath;
            _activeIds = Load();
        }

        /// <summary>
        /// Checks the raw id list, so this can report true for an id that ActiveColumns does not
        /// render.
        /// </summary>
        public bool IsColumnActive(string columnId) => _activeIds.Contains(columnId);

        public void ToggleColumn(string columnId)
        {
            // Removing drops only the first occurrence. Adding appends at the end, so a re-enabled
            // column moves to the far right. The id is not checked against the catalogue.
            if (_activeIds.Contains(columnId)) _activeIds.Remove(columnId);
            else _activeIds.Add(columnId);
            // Toggling off the last column saves an empty list. The next Load treats an empty list
            // as invalid and restores the defaults.
            Save();
            ColumnsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetActiveColumns(IEnumerable<string> orderedIds)
        {
            // Keeps caller order and drops ids missing from the catalogue. Duplicates are kept.
            // ToList copies the input, so later changes to the caller's sequence do not affect the
            // service.
            var validated = orderedIds.Where(id => _all.Any(c => c.Id == id)).ToList();
            // A request with no known ids is ignored: nothing is saved and no event fires, which
            // keeps the grid from being emptied through this path.
            if (validated.Count == 0)
                return;

            _activeIds = validated;
            // Save swallows errors, so listeners are notified even when the new layout failed to
            // persist.
            Save();
            ColumnsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void ResetToDefaults()
        {
            // ToList gives a fresh list, so later Add and Remove calls never touch the shared
            // default array.
            _activeIds = _defaultOrder.ToList();
            Save();
            ColumnsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the saved ids or a fresh default list. Every failure path ends in the defaults
        /// rather than an exception.
        /// </summary>
        private List<string> Load()
        {
            try
            {
                // A first run with no file yet is expected, so this path returns the defaults
                // without logging.
                if (!File.Exists(_settingsPath))
                    return _defaultOrder.ToList();

                var json = File.ReadAllText(_settingsPath);
                // A JSON literal null deserialises to null. It then fails the pattern below and
                // takes the same fallback as an empty array.
                var result = JsonSerializer.Deserialize<List<string>>(json);
                // Only a non-empty list is accepted. Its ids are not checked against the catalogue
                // here; ActiveColumns filters them when read.
                if (result is { Count: > 0 })
                    return result;

                Log.Warning("Track column settings file {SettingsPath} did not contain any active columns. Falling back to defaults.", _settingsPath);
            }
            catch (Exception ex)
            {
                // Catches read errors and malformed JSON alike. For example, a file containing
                // {"a":1} is not a string array, so it lands here and the defaults are used.
                Log.Warning(ex, "Failed to load track column settings from {SettingsPath}. Falling back to defaults.", _settingsPath);
            }
            return _defaultOrder.ToList();
        }

        /// <summary>
        /// Writes the whole current list, replacing the file. Errors are logged and swallowed, so
        /// the in-memory list stays authoritative for the session.
        /// </summary>
        private void Save()
        {
            try
            {
                // Creates the parent folder first so the first save on a fresh profile can
                // succeed. The call does nothing if the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
                // Serialises the list as a plain JSON string array, the same shape Load expects
                // back.
                File.WriteAllText(_settingsPath, JsonSerializer.Serialize(_activeIds));
            }
            catch (Exception ex)
            {
                // Callers are not told of the failure, so the on-disk file can lag behind the
                // active columns until a later save succeeds.
                Log.Warning(ex, "Failed to save track column settings to {SettingsPath}.", _settingsPath);
            }
        }
    }
}
