using System.Net.NetworkInformation;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.Connectivity;

/// <summary>
/// Online when the machine reports a network and the user has not forced offline mode. The forced
/// flag is UserPreferences.ForcedOfflineMode on the lowest-Id preferences row; a change to either
/// input that flips the effective state raises EffectiveConnectivityChanged.
/// </summary>
public sealed class ConnectivityService : IConnectivityService
{
    private readonly IDbContextFactory<PelvaZoDbContext> _factory;
    private readonly object _sync = new();
    private bool _networkAvailable = NetworkInterface.GetIsNetworkAvailable();
    private bool _forced;

    public ConnectivityService(IDbContextFactory<PelvaZoDbContext> factory)
    {
        _factory = factory;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
    }

    public bool IsNetworkAvailable => _networkAvailable;
    public bool IsOfflineModeForced => _forced;
    public bool IsEffectivelyOnline => _networkAvailable && !_forced;

    public event Action<bool>? EffectiveConnectivityChanged;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var forced = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id)
            .Select(p => (bool?)p.ForcedOfflineMode).FirstOrDefaultAsync(ct) ?? false;
        Update(() => _forced = forced);
    }

    /// <summary>
    /// Saved on the preferences row when one exists; the new state applies either way.
    /// </summary>
    public async Task SetForcedOfflineModeAsync(bool forced, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var prefs = await db.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
        if (prefs is not null)
        {
            prefs.ForcedOfflineMode = forced;
            await db.SaveChangesAsync(ct);
        }
        Update(() => _forced = forced);
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) =>
        Update(() => _networkAvailable = e.IsAvailable);

    private void Update(Action change)
    {
        bool before, after;
        lock (_sync)
        {
            before = IsEffectivelyOnline;
            change();
            after = IsEffectivelyOnline;
        }
        if (before != after) EffectiveConnectivityChanged?.Invoke(after);
    }

    public void Dispose() => NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
}
