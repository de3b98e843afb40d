using PelvaZo.Remote.Client;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// Whether the connected library host carries the tag-filter columns.
/// </summary>
/// <remarks>
/// An older host deserializes a playlist body without those columns to null and
/// never applies them, so a client must not send them. Every client enforces it,
/// not only the editor gate and the saved-playlist check, because several write
/// paths pass through the client: the deep-dive and duration-suggestion overrides
/// copy a playlist's active config.
/// </remarks>
public static class HostTagFilterSupport
{
    public const string Notice =
        "The library host runs an older version of PelvaZo. "
        + "It cannot save required subgenres, themes, instruments, vocal styles "
        + "or production styles, or excluded subgenres.";

    /// <summary>Names of the filters that are set, for the blocking explanation.</summary>
    public static IReadOnlyList<string> FilledLists(
        string requiredSubgenres,
        string excludedSubgenres,
        string requiredThemes,
        string requiredInstruments,
        string requiredVocalStyles,
        string requiredProductionStyles)
    {
        // Whitespace-only values count as empty, so only filters holding real text are named.
        // Order follows the array, so the explanation always lists filters in this fixed order,
        // whatever order the user filled them.
        return
        new[]
        {
            ("Required subgenres", requiredSubgenres),
            ("Excluded subgenres", excludedSubgenres),
            ("Required themes", requiredThemes),
            ("Required instruments", requiredInstruments),
            ("Required vocal styles", requiredVocalStyles),
            ("Required production styles", requiredProductionStyles),
        }.Where(list => !string.IsNullOrWhiteSpace(list.Item2)).Select(list => list.Item1).ToList();
    }

    /// <summary>
    /// False when the host cannot report its features or does not list the
    /// tag-constraint feature among them.
    /// </summary>
    public static async Task<bool> IsSupportedAsync(RemoteClient client)
    {
        var info = await client.GetServerInfoAsync();
        // A null info (host that cannot report features) is treated as unsupported, so an unknown
        // host never receives tag-filter columns. The feature name is matched exactly.
        return info is not null && info.Features.Contains("playlist-tag-constraints");
    }

    public static string NotSavedMessage(IReadOnlyList<string> filled)
    {
        // Expects a non-empty list; with none filled the sentence would name nothing. Join gives
        // e.g. "Required themes, Excluded subgenres".
        return $"Not saved: the library host would ignore {string.Join(", ", filled)}. "
            + "Clear these filters, or update PelvaZo on the host.";
    }
}
