/*
 * Contract for asking whether a newer version of the application exists.
 */
namespace PelvaZo.UI.Services;

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckForUpdatesAsync();
}
