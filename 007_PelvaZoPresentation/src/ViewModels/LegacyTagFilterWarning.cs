/*
 * Builds the confirmation text shown before a saved playlist whose filters are marked pending is
 * generated. ForSaved checks the config's pending flag, turns each stored filter column into a
 * list and passes them to For. For keeps only the non-empty lists and composes the message. Both
 * return null when no warning is needed. The constants are the title, button and status texts that
 * go with the message.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// One-time confirmation shown before a saved playlist is generated with tag
/// filters.
/// </summary>
/// <remarks>
/// Generation applies filters whenever they are present, so a playlist that
/// earlier versions generated without them can give a different answer now,
/// possibly with no tracks at all.
///
/// Plain-English explanation of that, without the commands that clear a
/// filter, so the audience is the listener rather than the library owner.
/// </remarks>
public sealed record LegacyTagFilterWarning(string Message)
{
    public const string Title = "Apply saved playlist filters?";
    public const string ApplyButtonText = "Apply Filters";
    public const string ReviewButtonText = "Review in Editor";
    public const string CancelButtonText = "Cancel";

    public const string ReviewStatusMessage = "Check the advanced filters, then select "
        + "Regenerate Playlist to apply them. "
        + "Closing this window changes nothing.";

    public const string CancelledStatusMessage = "Cancelled. Nothing was changed.";

    public static LegacyTagFilterWarning? ForSaved(string playlistName, DynamicPlaylistConfig config)
    {
        // A config whose pending flag is false gets no warning, even if it holds filters.
        if (!config.LegacyTagFiltersPending)
        {
            return null;
        }

        // The arguments must stay in the same order as For's parameters, since each position is
        // tied to a fixed label there.
        return For(
            playlistName,
            RequiredTagList.FromStored(config.RequiredSubgenres),
            RequiredTagList.FromStored(config.ExcludedSubgenres),
            RequiredTagList.FromStored(config.RequiredThemes),
            RequiredTagList.FromStored(config.RequiredInstruments),
            RequiredTagList.FromStored(config.RequiredVocalTypes),
            RequiredTagList.FromStored(config.RequiredProductionStyles));
    }

    public static LegacyTagFilterWarning? For(
        string playlistName,
        IReadOnlyList<string> requiredSubgenres,
        IReadOnlyList<string> excludedSubgenres,
        IReadOnlyList<string> requiredThemes,
        IReadOnlyList<string> requiredInstruments,
        IReadOnlyList<string> requiredVocalTypes,
        IReadOnlyList<string> requiredProductionStyles)
    {
        // Each entry pairs a label with its values and marks it as requiring (true) or excluding
        // (false). That flag later picks which explanation sentences are added. Empty lists are
        // dropped, so if only excluded subgenres are set, one entry remains, with IsRequired
        // false.
        var filters = new (string Label, IReadOnlyList<string> Values, bool IsRequired)[]
        {
            ("Required subgenres", requiredSubgenres, true),
            ("Excluded subgenres", excludedSubgenres, false),
            ("Required themes", requiredThemes, true),
            ("Required instruments", requiredInstruments, true),
            ("Required vocal styles", requiredVocalTypes, true),
            ("Required production styles", requiredProductionStyles, true)
        }
        .Where(list => list.Values.Count > 0)
        .ToList();

        // With all six lists empty there is nothing to warn about, and callers get null, the same
        // result as an unset pending flag.
        if (filters.Count == 0)
        {
            return null;
        }

        var message = new System.Text.StringBuilder()
            .Append($"The playlist \"{playlistName}\" has saved filters that earlier versions of ")
            .Append("PelvaZo ignored. Generating it again can now apply them:\n\n");
        foreach (var filter in filters)
        {
            // One bullet line per kept filter, in the fixed order of the array above.
            message.Append($"• {filter.Label}: {RequiredTagList.Format(filter.Values)}\n");
        }

        message.Append('\n');
        // If both a required and an excluded filter are set, both of the sentences below are
        // appended. If only excluded subgenres are set, only the removal sentence is appended.
        if (filters.Any(list => list.IsRequired))
        {
            message.Append("Required filters exclude every track without a listed value, ")
                .Append("including tracks that have no data of that kind. ");
        }
        if (filters.Any(list => !list.IsRequired))
        {
            message.Append("Excluded subgenres remove every track that has one of them. ");
        }

        // The closing sentences are added whatever mix of filters is present.
        message.Append("The playlist may shrink, or the filters may find no tracks at all.")
            .Append("\n\nOnce you apply them, you will not be asked about this playlist again.");
        return new LegacyTagFilterWarning(message.ToString());
    }
}
