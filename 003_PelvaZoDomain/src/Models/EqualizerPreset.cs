/*
 * Equalizer presets: flat, six named curves, or a custom setting.
 */
namespace PelvaZo.Domain.Models;

public enum EqualizerPreset
{
    Flat,
    Rock,
    Pop,
    Jazz,
    Classical,
    BassBoost,
    TrebleBoost,
    Custom
}
