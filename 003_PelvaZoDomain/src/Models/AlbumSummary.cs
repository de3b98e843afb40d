/*
 * Lightweight album listing entry whose optional semantic-match fields default to a plain,
 * unmatched entry, so callers may omit them.
 */
namespace PelvaZo.Domain.Models;

public record AlbumSummary(
    string Title, 
    string Artist, 
    int? Year, 
    int TrackCount, 
    string SampleFilePath,
    string? SampleArtworkUrl = null,
    bool IsSemanticMatch = false,
    string? SemanticMatchLabel = null,
    string? SemanticMatchReason = null,
    double? SemanticScore = null
);
