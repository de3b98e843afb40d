/*
 * Sync target identity, holding its last bound root and its UTC creation time.
 */
namespace PelvaZo.Domain.Models;

public sealed class DapSyncTarget
{
    public Guid Id { get; set; }
    public string LastBoundRoot { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
