/*
 * Receives begin, progress and end reports for a scan of a named folder, and can reload tracks.
 */
using System.Threading.Tasks;

namespace PelvaZo.Presentation.ViewModels;

public interface ILibraryScanProgressSink
{
    void BeginExternalScan(string folderName);
    void UpdateExternalScanProgress(string folderName, int processed, int total);
    void EndExternalScan(string folderName, int totalFound);
    Task LoadTracksAsync();
}
