/*
 * Holds a queue's entries and its current position, with flags for whether it is active and
 * repeats, and an end time left null until set.
 */
namespace PelvaZo.Domain.Models;

/// <summary>
/// A play queue and its position.
/// </summary>
public class QueueSession
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public int CurrentPosition { get; set; }
    public DateTime? EndedAt { get; set; }
    public bool IsActive { get; set; }
    public bool RepeatSession { get; set; }
    public string? SessionName { get; set; }

    public ICollection<QueueItem> Items { get; set; } = new List<QueueItem>();
}
