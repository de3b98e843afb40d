/*
 * Mutable settings for generating one dynamic playlist: per-attribute weights, hard include and
 * exclude filters, era and language limits, track flags, thresholds and generation bookkeeping.
 * PlaylistId ties it to its Playlist, and Seeds holds the seed rows attached to it.
 */
using System;
using System.Collections.Generic;

namespace PelvaZo.Domain.Models;

public class DynamicPlaylistConfig
{
    public int PlaylistId { get; set; }

    public int ResultLimit { get; set; }

    /// <summary>
    /// The weights are plain doubles that default to zero; nothing here bounds or normalises them.
    /// </summary>
    public double WeightGenre { get; set; }
    public double WeightSubgenre { get; set; }
    public double WeightTone { get; set; }
    public double WeightMood { get; set; }
    public double WeightVocal { get; set; }
    public double WeightEra { get; set; }
    public double WeightTempo { get; set; }
    public double WeightInstrumentation { get; set; }
    public double WeightLyrical { get; set; }
    public double WeightProduction { get; set; }

    // Hard Constraint fields
    public string? RequiredGenres { get; set; } // JSON array
    /// <summary>
    /// Each filter list is a serialized JSON array kept as one string, so callers must parse and
    /// write valid JSON; null means no list is set.
    /// </summary>
    public string? ExcludedGenres { get; set; } // JSON array
    public string? RequiredSubgenres { get; set; } // JSON array (mapped to CanonicalSubgenre)
    public string? ExcludedSubgenres { get; set; } // JSON array (mapped to CanonicalSubgenre)
    public string? RequiredMoods { get; set; } // JSON array
    public string? ExcludedMoods { get; set; } // JSON array
    public string? RequiredThemes { get; set; } // JSON array
    public string? ExcludedThemes { get; set; } // JSON array
    public string? RequiredTags { get; set; } // JSON array
    public string? ExcludedTags { get; set; } // JSON array
    public string? RequiredInstruments { get; set; } // JSON array
    public string? ExcludedInstruments { get; set; } // JSON array
    public string? RequiredVocalTypes { get; set; } // JSON array
    public string? RequiredProductionStyles { get; set; } // JSON array
    public bool LegacyTagFiltersPending { get; set; }
    /// <summary>
    /// The era bounds are independent nullables, and nothing here checks that the start year is not
    /// after the end year.
    /// </summary>
    public int? EraStartYear { get; set; }
    public int? EraEndYear { get; set; }
    public string? RequiredLanguage { get; set; }

    public bool RequireTopTracksOnly { get; set; }
    public bool ExcludeLiveTracks { get; set; }
    public bool GenerateAiPlaylistNotes { get; set; }

    public int TopTracksThreshold { get; set; }
    public int MinSimilarityThreshold { get; set; } = 0;
    /// <summary>
    /// This is a free string rather than an enum, so any value can be stored; Assist is only the
    /// default.
    /// </summary>
    public string AiMatchingMode { get; set; } = "Assist";
    public int AlgorithmVersion { get; set; }
    public DateTime? LastGeneratedAt { get; set; }

    // Navigation properties
    public Playlist? Playlist { get; set; }
    /// <summary>
    /// Starts as an empty list, so seeds can be added without a null check.
    /// </summary>
    public ICollection<DynamicPlaylistSeed> Seeds { get; set; } = new List<DynamicPlaylistSeed>();
}
