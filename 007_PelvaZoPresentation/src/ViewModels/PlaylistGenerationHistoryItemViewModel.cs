/*
 * Immutable row describing one past playlist generation, with display strings formatted for
 * binding.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace PelvaZo.Presentation.ViewModels
{
    public sealed class PlaylistGenerationHistoryItemViewModel
    {
        public DateTime GeneratedAt { get; init; }
        public string? ProviderName { get; init; }
        public string CurationStatus { get; init; } = string.Empty;
        public string? Description { get; init; }
        public IReadOnlyList<string> Hints { get; init; } = Array.Empty<string>();
        public string? Message { get; init; }

        /// <summary>
        /// GeneratedAt is taken as UTC whatever its Kind, then shifted to local time; for example,
        /// a stored 12:00 shows as 14:00 on a UTC+2 machine.
        /// </summary>
        public string GeneratedAtDisplay =>
            DateTime.SpecifyKind(GeneratedAt, DateTimeKind.Utc)
                .ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm");

        /// <summary>
        /// For example, status "Accepted" and provider "Local" give "Accepted via Local"; a blank
        /// provider shows the status alone.
        /// </summary>
        public string StatusDisplay =>
            string.IsNullOrWhiteSpace(ProviderName)
                ? CurationStatus
                : $"{CurationStatus} via {ProviderName}";
    }
}
