/*
 * Records a file path excluded from the library with its time; Reason defaults to "UserRemoved".
 */
namespace PelvaZo.Domain.Models;

public class LibraryExclusion
{
    public int Id { get; set; }

    public string FilePath { get; set; } = string.Empty;

    public DateTime ExcludedAt { get; set; }

    public string Reason { get; set; } = "UserRemoved";
}
