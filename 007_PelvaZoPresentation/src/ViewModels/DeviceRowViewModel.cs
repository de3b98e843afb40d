/*
 * Copies a RemoteToken into a read-only row whose display properties format its times in local
 * time, show "never" when it was never used, and give "active" or the revocation date as status.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.ViewModels;

public sealed partial class DeviceRowViewModel
{
    public DeviceRowViewModel(RemoteToken token)
    {
        Id          = token.Id;
        Name        = token.Name;
        CreatedAt   = token.CreatedAt;
        LastUsedAt  = token.LastUsedAt;
        // A missing IP becomes an empty string, so the property never returns null.
        LastUsedIp  = token.LastUsedIp ?? string.Empty;
        RevokedAt   = token.RevokedAt;
    }

    public int Id { get; }
    public string Name { get; }
    public DateTime CreatedAt { get; }
    public DateTime? LastUsedAt { get; }
    public string LastUsedIp { get; }
    public DateTime? RevokedAt { get; }
    public bool IsRevoked => RevokedAt.HasValue;

    public string CreatedDisplay => CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    public string LastUsedDisplay => LastUsedAt is { } t ? t.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "never";
    /// <summary>
    /// The null-forgiving access to RevokedAt relies on IsRevoked having already checked HasValue.
    /// </summary>
    public string StatusDisplay => IsRevoked
        ? $"revoked {RevokedAt!.Value.ToLocalTime():yyyy-MM-dd}"
        : "active";
}
