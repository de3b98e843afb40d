namespace PelvaZo.Services.Playlists;

using System.Buffers;
using System.IO.Abstractions;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>The owned atomic file publication path for user-selected playlist exports.</summary>
public sealed class PlaylistExportFileWriter : IPlaylistExportFileWriter
{
    private readonly IFileSystem _files;
    private readonly IDbContextFactory<PelvaZoDbContext> _contexts;
    private readonly object _sync = new();
    private readonly Dictionary<string, Reservation> _reservations = new(PathComparison);
    private readonly ILogger<PlaylistExportFileWriter> _logger;
    public PlaylistExportFileWriter(IFileSystem files, IDbContextFactory<PelvaZoDbContext> contexts, ILogger<PlaylistExportFileWriter>? logger = null) { _files=files; _contexts=contexts; _logger=logger??NullLogger<PlaylistExportFileWriter>.Instance; }
    private static StringComparer PathComparison => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private sealed class Reservation
    {
        public readonly SemaphoreSlim Gate = new(1, 1);
        public int Users;
    }

    private async Task EnsureNotLibraryFileAsync(PelvaZoDbContext db, string destination, CancellationToken ct)
    {
        var paths = await db.Tracks.AsNoTracking().Select(x=>x.FilePath).ToListAsync(ct).ConfigureAwait(false);
        if (paths.Any(x=>PathComparison.Equals(_files.Path.GetFullPath(x),destination)))
            throw new InvalidOperationException("The export destination is a library file; choose a playlist file.");
    }

    public async Task<PlaylistExportWriteResult> WriteAsync(string destinationPath,Func<string,CancellationToken,Task<ReadOnlyMemory<byte>>> buildContent,Func<CancellationToken,ValueTask<IAsyncDisposable>>? enterPublicationGuard=null,CancellationToken ct=default)
    {
        ArgumentNullException.ThrowIfNull(buildContent);
        string final=_files.Path.GetFullPath(destinationPath);
        var extension=_files.Path.GetExtension(final).ToLowerInvariant();
        if(extension is not (".m3u" or ".m3u8" or ".pls")) throw new ArgumentException("Choose an M3U, M3U8 or PLS destination.",nameof(destinationPath));
        Reservation reserved; lock(_sync){ if(!_reservations.TryGetValue(final,out reserved!)) _reservations[final]=reserved=new(); reserved.Users++; }
        bool gateTaken=false; string? staging=null;
        try
        {
            await reserved.Gate.WaitAsync(ct).ConfigureAwait(false);
            gateTaken=true;
            var directory=_files.Path.GetDirectoryName(final)!;
            if(!_files.Directory.Exists(directory)) throw new DirectoryNotFoundException($"The export directory is unavailable: {directory}");
            await using(var db=await _contexts.CreateDbContextAsync(ct).ConfigureAwait(false)) await EnsureNotLibraryFileAsync(db,final,ct).ConfigureAwait(false);
            var content=await buildContent(final,ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            staging=_files.Path.Combine(directory,"."+_files.Path.GetFileName(final)+"."+Guid.NewGuid().ToString("N")+".tmp");
            await using(var stream=_files.FileStream.New(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,FileOptions.Asynchronous))
            {
                await stream.WriteAsync(content,ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
            }
            await using(var guard=enterPublicationGuard is null?null:await enterPublicationGuard(ct).ConfigureAwait(false))
            {
            if(enterPublicationGuard is not null && guard is null)
            {
                return new(false,final);
            }
            ct.ThrowIfCancellationRequested();
            await using var db=await _contexts.CreateDbContextAsync(ct).ConfigureAwait(false);
            await using var tx=db.Database.IsRelational() ? await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false) : null;
            await EnsureNotLibraryFileAsync(db,final,ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            _files.File.Move(staging,final,true);
            staging=null;
            if(tx is not null) await tx.CommitAsync(CancellationToken.None).ConfigureAwait(false);
            return new(true,final);
            }
        }
        finally
        {
            if(staging is not null)
            {
                try { _files.File.Delete(staging); }
                catch (Exception ex) { _logger.LogWarning(ex, "Could not remove owned playlist export staging file {Path}", staging); }
            }
            if(gateTaken) reserved.Gate.Release();
            lock(_sync){ if(--reserved.Users==0){ _reservations.Remove(final); reserved.Gate.Dispose(); } }
        }
    }
}
