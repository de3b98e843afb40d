using System.Text.Json;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.LibraryBrowsing;

/// <summary>
/// Named library filters. The filter travels as JSON in FilterJson; presets come back with Filter
/// read from it. Saving under a name that exists replaces that preset's filter, and at most one
/// preset is the default.
/// </summary>
public sealed class FilterPresetService(IDbContextFactory<PelvaZoDbContext> factory)
{
    public async Task<IReadOnlyList<FilterPreset>> GetPresetsAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var presets = await db.FilterPresets.AsNoTracking()
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToListAsync(ct);
        presets.ForEach(ReadFilter);
        return presets;
    }

    public async Task<FilterPreset?> GetDefaultPresetAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var preset = await db.FilterPresets.AsNoTracking().FirstOrDefaultAsync(p => p.IsDefault, ct);
        if (preset is not null) ReadFilter(preset);
        return preset;
    }

    public async Task SavePresetAsync(string name, LibraryFilter filter, int sortOrder, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var preset = await db.FilterPresets.FirstOrDefaultAsync(p => p.Name == name, ct);
        if (preset is null)
        {
            preset = new FilterPreset { Name = name, SortOrder = sortOrder, CreatedAt = DateTime.UtcNow };
            db.FilterPresets.Add(preset);
        }
        preset.FilterJson = JsonSerializer.Serialize(filter);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeletePresetAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.FilterPresets.Where(p => p.Id == id).ExecuteDeleteAsync(ct);
    }

    public async Task SetDefaultAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        foreach (var preset in await db.FilterPresets.Where(p => p.IsDefault || p.Id == id).ToListAsync(ct))
            preset.IsDefault = preset.Id == id;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Unreadable JSON gives an empty filter, so a damaged row still loads.
    /// </summary>
    private static void ReadFilter(FilterPreset preset)
    {
        try { preset.Filter = JsonSerializer.Deserialize<LibraryFilter>(preset.FilterJson) ?? new LibraryFilter(); }
        catch (JsonException) { preset.Filter = new LibraryFilter(); }
    }
}
