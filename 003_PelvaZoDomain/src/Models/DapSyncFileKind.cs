/*
 * Kind of file handled in a Dap sync: audio or playlist.
 */
namespace PelvaZo.Domain.Models;

public enum DapSyncFileKind
{
    Audio,
    Playlist
}
