/*
 * Declares an async lookup from a track id to a physical path, content type, byte length and
 * optional last-modified time, or null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelvaZo.Remote.Server.Abstractions;

public interface IRemoteMediaFileLocator
{
    Task<RemoteMediaFile?> LocateAsync(int trackId, CancellationToken ct);
}

public sealed record RemoteMediaFile(string PhysicalPath, string ContentType, long Length, DateTimeOffset? LastModified);
