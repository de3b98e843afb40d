/*
 * Contract for moving tracks into folders built from a path template under a base folder: preview
 * the planned moves, run them as a session with a conflict mode and progress reports, then undo,
 * inspect, recover or list sessions by id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IFileOrganizationService
{
    Task<List<FileOrganizationPreview>> PreviewOrganizationAsync(IEnumerable<int> trackIds, string template, string baseFolderPath, CancellationToken ct = default);
    /// <summary>
    /// expectedPreview is optional and comes after the cancellation token, so callers must pass it
    /// by name or give ct explicitly.
    /// </summary>
    Task<FileOrganizationSession> ExecuteOrganizationAsync(IEnumerable<int> trackIds, string template, string baseFolderPath, string conflictMode, IProgress<FileOrganizationProgress>? progress = null, CancellationToken ct = default, IReadOnlyCollection<FileOrganizationPreview>? expectedPreview = null);
    Task<bool> UndoOrganizationAsync(int sessionId, IProgress<FileOrganizationProgress>? progress = null, CancellationToken ct = default);
    Task<FileOrganizationSession?> GetSessionDetailsAsync(int sessionId, CancellationToken ct = default);
    Task<FileOrganizationSession> RecoverSessionAsync(int sessionId, CancellationToken ct = default);
    Task DiscardRecoveryDataAsync(int sessionId, CancellationToken ct = default);
    Task<List<FileOrganizationSession>> GetOrganizationHistoryAsync(CancellationToken ct = default);
}
