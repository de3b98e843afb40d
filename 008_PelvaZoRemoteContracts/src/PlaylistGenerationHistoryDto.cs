using System;

namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Projects one <c>PlaylistGenerationHistory</c> row for the remote UI's generation-history timeline.
/// </summary>
/// <remarks>
/// <para><c>TrackCount</c>/<c>AvgSimilarityScore</c>/<c>MinSimilarityScore</c>/<c>MaxSimilarityScore</c>/
/// <c>GenerationDurationMs</c> are the aggregate metrics of the generation run, and the <c>AiCuration*</c>
/// fields carry the raw AI-curation values.</para>
/// <para><c>GeneratedAt</c> is exposed verbatim.</para>
/// <para>The metric and AI fields are nullable, since older history rows may have none.</para>
/// </remarks>
public sealed record PlaylistGenerationHistoryDto(
    int Id,
    int PlaylistId,
    DateTime GeneratedAt,
    string ConfigSnapshot,
    int? TrackCount,
    double? AvgSimilarityScore,
    int? MinSimilarityScore,
    int? MaxSimilarityScore,
    int? GenerationDurationMs,
    string? AiCurationStatus,
    string? AiCurationProviderName,
    string? AiGeneratedDescription,
    string? AiGeneratedCurationHintsJson,
    string? AiCurationMessage);
