/*
 * Defines repeat modes and extensions that store them as lowercase text, parse that text back,
 * cycle to the next mode and give a UI icon and tooltip.
 */
namespace PelvaZo.Domain.Enums;

public enum RepeatMode
{
    Off,      // Play through playlist and stop
    All,      // Loop entire playlist
    One       // Loop current track
}

public static class RepeatModeExtensions
{
    /// <summary>
    /// Any value outside the three members, such as a cast integer, is stored as "off".
    /// </summary>
    public static string ToDbString(this RepeatMode mode) => mode switch
    {
        RepeatMode.Off => "off",
        RepeatMode.All => "all",
        RepeatMode.One => "one",
        _              => "off"
    };

    /// <summary>
    /// Matching is case-insensitive, so "ALL" gives All; null, empty or unknown text falls back to
    /// Off, so ToDbString output round-trips.
    /// </summary>
    public static RepeatMode ParseRepeatMode(this string value) => value?.ToLowerInvariant() switch
    {
        "all" => RepeatMode.All,
        "one" => RepeatMode.One,
        _ => RepeatMode.Off  // default fallback
    };

    /// <summary>
    /// Cycles Off to All to One and back to Off; any undefined value also goes to Off.
    /// </summary>
    public static RepeatMode Next(this RepeatMode mode) => mode switch
    {
        RepeatMode.Off => RepeatMode.All,
        RepeatMode.All => RepeatMode.One,
        _              => RepeatMode.Off
    };

    /// <summary>
    /// Only One gets its own icon; Off and All share one, so the tooltip is what tells them apart.
    /// </summary>
    public static string ToIcon(this RepeatMode mode) => mode == RepeatMode.One ? "🔂" : "🔁";

    public static string ToTooltip(this RepeatMode mode) => mode switch
    {
        RepeatMode.Off => "Repeat: Off",
        RepeatMode.All => "Repeat: All",
        RepeatMode.One => "Repeat: One",
        _              => "Repeat"
    };
}
