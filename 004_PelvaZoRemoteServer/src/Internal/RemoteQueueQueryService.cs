/*
 * Loads the single active queue session and its items from the database, using a fresh context for
 * each call, and maps them to transfer objects. GetActiveQueueAsync first finds a session flagged
 * active. It then loads that session's items in position order along with their tracks. Each
 * loaded track is converted through RemoteTrackDtoMapper in memory.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Abstractions;

using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Remote.Server.Internal;

/// <summary>
/// Реализация запросов к активной очереди через <c>PelvaZoDbContext</c>. Делает проекцию доменной
/// очереди в `QueueDto` и вытаскивает связанные `Track`-и — для одного и того же
/// сценария воспроизведения всё равно нужны оба.
/// </summary>
internal sealed class RemoteQueueQueryService : IRemoteQueueQueryService {
  private readonly IDbContextFactory<PelvaZoDbContext> _factory;

  public RemoteQueueQueryService(IDbContextFactory<PelvaZoDbContext> factory) {
    _factory = factory;
  }

  /// <inheritdoc />
  public async Task<QueueDto?> GetActiveQueueAsync(CancellationToken ct) {
    await using PelvaZoDbContext db = await _factory.CreateDbContextAsync(ct);

    QueueSession? session = await db.QueueSessions
        .AsNoTracking()
        .FirstOrDefaultAsync(q => q.IsActive, ct);
    // With no active session the result is an empty queue at position 0 with repeat off, so this
    // method never returns null.
    if (session is null) return new QueueDto(0, false, []);

    // Id breaks ties between items at the same position, keeping the order stable. Mapping runs
    // after ToListAsync, so RemoteTrackDtoMapper works on loaded entities rather than inside the
    // SQL query.
    List<QueueItemDto> items = (await db.QueueItems
        .AsNoTracking()
        .Where(i => i.QueueSessionId == session.Id)
        .OrderBy(i => i.Position)
        .ThenBy(i => i.Id)
        .Select(i => new {
          i.Id,
          i.Position,
          i.Status,
          i.GroupName,
          i.DurationMs,
          i.Track,
        })
        .ToListAsync(ct))
        .Select(r => new QueueItemDto(
            r.Id,
            r.Position,
            r.Status.ToString(),
            r.GroupName,
            r.DurationMs,
            r.Track is null ? null : RemoteTrackDtoMapper.ToDto(r.Track))).ToList();

    return new QueueDto(session.CurrentPosition, session.RepeatSession, items);
  }
}
