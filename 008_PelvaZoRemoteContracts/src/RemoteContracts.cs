/*
 * Immutable notice records: playlist or session change kinds, and which device owns playback since
 * when.
 */
using System;

namespace PelvaZo.Remote.Contracts
{
    public sealed record PlaylistChangedDto(int PlaylistId, string ChangeKind);

    public sealed record SessionChangedDto(string ChangeKind);

    public sealed record PlaybackMovedDto(string OwnerDeviceId, string OwnerDeviceName, DateTimeOffset UpdatedAt);
}
