/*
 * Groups track list columns into core, metadata, playback, audio and file kinds.
 */
namespace PelvaZo.Presentation.Columns
{
    public enum ColumnCategory
    {
        Core,
        Metadata,
        Playback,
        Audio,
        File
    }
}
