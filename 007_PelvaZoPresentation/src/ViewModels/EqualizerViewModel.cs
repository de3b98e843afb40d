/*
 * Ten equalizer band gains, an enabled flag and a preset choice are held as observable properties,
 * loaded from and saved to JSON in the first UserPreferences row, and sent to the audio player.
 * LoadAsync fills the properties with _suppressPush raised, then sends everything to the player in
 * one call. After that, each property-change hook pushes its change to the player and starts a
 * save without awaiting it. Choosing a preset rewrites all ten bands and saves once. Moving a
 * single band switches the preset to Custom.
 */
using System.Text.Json;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using System.Runtime.InteropServices;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// 10-band graphic equalizer backed by <see cref="IAudioPlayer"/>.
/// Settings are persisted as JSON inside <see cref="UserPreferences.EqualizerSettingsJson"/>.
/// </summary>
public partial class EqualizerViewModel(IAudioPlayer audioPlayer, IDbContextFactory<PelvaZoDbContext> contextFactory) : ObservableObject
{
    private readonly IAudioPlayer _audioPlayer = audioPlayer;
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory = contextFactory;

    /// <summary>
    /// While true, the change hooks skip their usual work: band hooks do nothing, the preset hook
    /// does not reapply gains, and the enabled hook does not save. This lets bulk assignments
    /// happen without a save for each band.
    /// </summary>
    private bool _suppressPush;

    /// <summary>
    /// The index order matches Band0–Band9 and the frequencies written by BuildSettings, for
    /// example index 5 is "1k" and 1000 Hz.
    /// </summary>
    private static readonly string[] BandLabels = ["32", "64", "125", "250", "500", "1k", "2k", "4k", "8k", "16k"];

    public string[] Labels => BandLabels;

    public EqualizerPreset[] AvailablePresets { get; } = Enum.GetValues<EqualizerPreset>();

    [ObservableProperty] private float band0;
    [ObservableProperty] private float band1;
    [ObservableProperty] private float band2;
    [ObservableProperty] private float band3;
    [ObservableProperty] private float band4;
    [ObservableProperty] private float band5;
    [ObservableProperty] private float band6;
    [ObservableProperty] private float band7;
    [ObservableProperty] private float band8;
    [ObservableProperty] private float band9;

    [ObservableProperty] private bool isEnabled;
    [ObservableProperty] private EqualizerPreset selectedPreset;

    /// <summary>Load settings from DB and apply them to the player.</summary>
    public async Task LoadAsync()
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        // The row with the lowest Id is the single preferences record. If no row exists, prefs is
        // null and Deserialize returns default settings.
        var prefs = await ctx.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync();
        var settings = Deserialize(prefs?.EqualizerSettingsJson);

        _suppressPush = true;
        IsEnabled = settings.Enabled;
        SelectedPreset = settings.ActivePreset;
        ApplyBandsFromSettings(settings);
        _suppressPush = false;

        // Bands were assigned with pushes suppressed, so the player gets the whole set here in one
        // call.
        PushAllToPlayer();
    }

    /// <summary>Persist current settings to the DB.</summary>
    public async Task SaveAsync()
    {
        var settings = BuildSettings();
        var json = JsonSerializer.Serialize(settings);

        await using var ctx = await _contextFactory.CreateDbContextAsync();
        // If no preferences row exists, nothing is written and the settings are not persisted.
        var prefs = await ctx.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync();
        if (prefs is not null)
        {
            prefs.EqualizerSettingsJson = json;
            prefs.UpdatedAt = DateTime.UtcNow;
            await ctx.SaveChangesAsync();
        }
    }

    // ── Band change ──────────────────────────────────────────────────────────

    private void OnBandChanged(int index, float value)
    {
        // This returns during preset application and loading, so the ten band assignments neither
        // push nor save one by one.
        if (_suppressPush) return;
        _audioPlayer.SetEqualizerBand(index, value);
        // Clear preset when user moves a slider manually
        if (SelectedPreset != EqualizerPreset.Custom)
        {
            // The flag is raised so the preset hook does not treat this switch as a user preset
            // choice.
            _suppressPush = true;
            SelectedPreset = EqualizerPreset.Custom;
            _suppressPush = false;
        }
        // The save runs without awaiting, so each slider move writes the full settings again.
        _ = SaveAsync();
    }

    partial void OnBand0Changed(float value) => OnBandChanged(0, value);
    partial void OnBand1Changed(float value) => OnBandChanged(1, value);
    partial void OnBand2Changed(float value) => OnBandChanged(2, value);
    partial void OnBand3Changed(float value) => OnBandChanged(3, value);
    partial void OnBand4Changed(float value) => OnBandChanged(4, value);
    partial void OnBand5Changed(float value) => OnBandChanged(5, value);
    partial void OnBand6Changed(float value) => OnBandChanged(6, value);
    partial void OnBand7Changed(float value) => OnBandChanged(7, value);
    partial void OnBand8Changed(float value) => OnBandChanged(8, value);
    partial void OnBand9Changed(float value) => OnBandChanged(9, value);

    partial void OnIsEnabledChanged(bool value)
    {
        _audioPlayer.EqualizerEnabled = value;
        // The player is updated even during LoadAsync. Only the save is skipped.
        if (!_suppressPush) _ = SaveAsync();
    }

    partial void OnSelectedPresetChanged(EqualizerPreset value)
    {
        if (_suppressPush) return;
        // Custom has no gain table of its own. The current band values are kept.
        if (value == EqualizerPreset.Custom) return;

        var gains = EqualizerSettings.GetPresetGains(value);
        // With the flag raised, the band hooks return early. PushAllToPlayer and a single save
        // then follow.
        _suppressPush = true;
        Band0 = gains[0]; Band1 = gains[1]; Band2 = gains[2];
        Band3 = gains[3]; Band4 = gains[4]; Band5 = gains[5];
        Band6 = gains[6]; Band7 = gains[7]; Band8 = gains[8];
        Band9 = gains[9];
        _suppressPush = false;

        PushAllToPlayer();
        _ = SaveAsync();
    }

    [RelayCommand]
    private void ResetFlat()
    {
        // The generated setter only calls OnSelectedPresetChanged when the value differs. If Flat
        // is already selected, the bands are not reset.
        SelectedPreset = EqualizerPreset.Flat;
    }

    /// <summary>
    /// Any index outside 0–9 returns 0 rather than throwing.
    /// </summary>
    public float GetBand(int index) => index switch
    {
        0 => Band0,
        1 => Band1,
        2 => Band2,
        3 => Band3,
        4 => Band4,
        5 => Band5,
        6 => Band6,
        7 => Band7,
        8 => Band8,
        9 => Band9,
        _ => 0f,
    };

    private void PushAllToPlayer()
    {
        _audioPlayer.EqualizerEnabled = IsEnabled;
        _audioPlayer.SetEqualizerBands(new[]
        {
            Band0, Band1, Band2, Band3, Band4, Band5, Band6, Band7, Band8, Band9
        });
    }

    private void ApplyBandsFromSettings(EqualizerSettings settings)
    {
        // With fewer than ten bands, the current values are kept. Bands past index 9 are ignored.
        if (settings.Bands.Count >= 10)
        {
            Band0 = settings.Bands[0].GainDb;
            Band1 = settings.Bands[1].GainDb;
            Band2 = settings.Bands[2].GainDb;
            Band3 = settings.Bands[3].GainDb;
            Band4 = settings.Bands[4].GainDb;
            Band5 = settings.Bands[5].GainDb;
            Band6 = settings.Bands[6].GainDb;
            Band7 = settings.Bands[7].GainDb;
            Band8 = settings.Bands[8].GainDb;
            Band9 = settings.Bands[9].GainDb;
        }
    }

    private EqualizerSettings BuildSettings()
    {
        return new EqualizerSettings
        {
            Enabled = IsEnabled,
            ActivePreset = SelectedPreset,
            Bands = [
                new(32f,   Band0),
                new(64f,   Band1),
                new(125f,  Band2),
                new(250f,  Band3),
                new(500f,  Band4),
                new(1000f, Band5),
                new(2000f, Band6),
                new(4000f, Band7),
                new(8000f, Band8),
                new(16000f,Band9),
            ]
        };
    }

    private static EqualizerSettings Deserialize(string? json)
    {
        // Empty input, a null result and any parse exception all give default settings, so loading
        // always has a value.
        if (string.IsNullOrWhiteSpace(json)) return new EqualizerSettings();
        try { return JsonSerializer.Deserialize<EqualizerSettings>(json) ?? new EqualizerSettings(); }
        catch { return new EqualizerSettings(); }
    }
}
