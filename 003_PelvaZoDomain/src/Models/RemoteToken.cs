namespace PelvaZo.Domain.Models;

/// <summary>
/// A bearer token issued to a remote device; only its hash is stored.
/// </summary>
public class RemoteToken
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public string? LastUsedIp { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime? RevokedAt { get; set; }
    public string TokenHash { get; set; } = string.Empty;
}
