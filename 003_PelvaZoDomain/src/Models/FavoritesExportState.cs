/*
 * State of the favorites export: disabled, pending, running, current or failed.
 */
namespace PelvaZo.Domain.Models;

public enum FavoritesExportState
{
    Disabled,
    Pending,
    Running,
    Current,
    Failed
}
