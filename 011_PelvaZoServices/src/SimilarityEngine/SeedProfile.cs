using System;
using System.Collections.Generic;

namespace PelvaZo.Services.SimilarityEngine;

/// <summary>
/// Aggregated statistics computed from seed track IDs. 
/// </summary>
public record SeedProfile
{
    /// <summary>Average BPM across seed tracks.</summary>
    public double? AvgBpm { get; init; }
    /// <summary>Average energy level [0-1].</summary>
    public double? AvgEnergyLevel { get; init; }
    /// <summary>Average brightness score [0-1].</summary>
    public double? AvgBrightness { get; init; }
    /// <summary>Average warmth score [0-1].</summary>
    public double? AvgWarmth { get; init; }
    /// <summary>Average distortion level [0-1].</summary>
    public double? AvgDistortionLevel { get; init; }
    /// <summary>Average dynamic range [0-1].</summary>
    public double? AvgDynamicRange { get; init; }
    /// <summary>Average vocal prominence [0-1].</summary>
    public double? AvgVocalProminence { get; init; }
    /// <summary>Average release year.</summary>
    public double? AvgYear { get; init; }
    /// <summary>Average production quality [0-1].</summary>
    public double? AvgProductionQuality { get; init; }

    /// <summary>Normalized weight vector for genres found in the seed: summed confidence per seed track (0-100).</summary>
    public IReadOnlyDictionary<string, double> GenreWeights { get; init; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Normalized weight vector for subgenres found in the seed: summed confidence per seed track (0-100).</summary>
    public IReadOnlyDictionary<string, double> SubgenreWeights { get; init; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Normalized weight vector for moods found in the seed: summed confidence per seed track (0-100).</summary>
    public IReadOnlyDictionary<string, double> MoodWeights { get; init; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Normalized weight vector for themes found in the seed: summed confidence per seed track (0-100).</summary>
    public IReadOnlyDictionary<string, double> ThemeWeights { get; init; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Normalized weight vector for instruments found in the seed: summed confidence per seed track (0-100).</summary>
    public IReadOnlyDictionary<string, double> InstrumentWeights { get; init; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Most common vocal gender in the seed.</summary>
    public string? DominantVocalGender { get; init; }
    /// <summary>Most common vocal style in the seed.</summary>
    public string? DominantVocalStyle { get; init; }
    /// <summary>Most common production style in the seed.</summary>
    public string? DominantProductionStyle { get; init; }

    /// <summary>All tracks in the seed.</summary>
    public IReadOnlySet<int> SeedTrackIds { get; init; } = new HashSet<int>();
    /// <summary>Tracks explicitly chosen as seeds.</summary>
    public IReadOnlySet<int> ExplicitSeedTrackIds { get; init; } = new HashSet<int>();
    
    /// <summary>Per-artist characteristic profiles within this seed.</summary>
    public IReadOnlyDictionary<string, SeedProfile> ArtistProfiles { get; init; } = new Dictionary<string, SeedProfile>(StringComparer.OrdinalIgnoreCase);
}
