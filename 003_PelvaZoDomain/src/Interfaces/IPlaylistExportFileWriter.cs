/*
 * Writes an export to a destination path. Content comes from a caller-supplied builder, and an
 * optional async-disposable guard can be entered around publication.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IPlaylistExportFileWriter
{
    Task<PlaylistExportWriteResult> WriteAsync(
        string destinationPath,
        Func<string, CancellationToken, Task<ReadOnlyMemory<byte>>> buildContent,
        Func<CancellationToken, ValueTask<IAsyncDisposable>>? enterPublicationGuard = null,
        CancellationToken ct = default);
}
