/*
 * Immutable description of one track list column: its id, header, binding path, default width and
 * category, plus optional sort settings.
 */
using PelvaZo.Domain.Enums;

namespace PelvaZo.Presentation.Columns
{
    public sealed class TrackColumnDefinition
    {
        public required string Id { get; init; }
        public required string Header { get; init; }
        public required string BindingPath { get; init; }
        public required double DefaultWidth { get; init; }
        public required ColumnCategory Category { get; init; }
        /// <summary>
        /// Members from here down are optional: omitted strings default to empty, flags to false
        /// and SortBy to null.
        /// </summary>
        public string Description { get; init; } = string.Empty;
        public bool IsDefault { get; init; }
        public bool IsQuick { get; init; }
        public SortOption? SortBy { get; init; }
        public bool SortNaturallyDescending { get; init; }
        public string SortLabel { get; init; } = string.Empty;
    }
}
