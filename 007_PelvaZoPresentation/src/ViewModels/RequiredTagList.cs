/*
 * Converts required-tag lists between a stored form joined by '|', editable text, and comparison
 * keys. Split trims each entry and drops empty ones, so null or blank input yields an empty array,
 * and ToStored turns an empty list into null. Format joins with ", " unless some tag contains a
 * comma, in which case it uses " | ", and Parse splits on '|' whenever the text contains one, so
 * such tags survive a round trip.
 */
namespace PelvaZo.Presentation.ViewModels;

public static class RequiredTagList
{
    public static string[] FromStored(string? stored) => Split(stored, '|');

    public static string TextFromStored(string? stored) => Format(FromStored(stored));

    public static string? StoredFromText(string text) => ToStored(Parse(text));

    public static string? ToStored(IReadOnlyCollection<string> values)
        => values.Count == 0 ? null : string.Join('|', values);

    /// <summary>
    /// A single tag "a,b" formats as "a,b |", so Parse sees the '|' and returns ["a,b"] rather than
    /// ["a", "b"].
    /// </summary>
    public static string Format(IReadOnlyList<string> values)
        => values.Any(value => value.Contains(','))
            ? values.Count == 1 ? values[0] + " |" : string.Join(" | ", values)
            : string.Join(", ", values);

    public static string[] Parse(string? text)
        => Split(text, text?.Contains('|') == true ? '|' : ',');

    /// <summary>
    /// An empty values list never matches; otherwise case and duplicates are ignored on both sides.
    /// </summary>
    public static bool FiltersLike(
        IReadOnlyCollection<string> values,
        IEnumerable<string> others)
        => values.Count > 0
            && values.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(others);

    /// <summary>
    /// Lowercases, removes duplicates and sorts ordinally, so ["B", "a", "b"] gives "a|b".
    /// </summary>
    public static string Fingerprint(IEnumerable<string> values)
        => string.Join(
            '|',
            values.Select(value => value.ToLowerInvariant()).Distinct().Order(StringComparer.Ordinal));

    private static string[] Split(string? text, char separator)
        => (text ?? string.Empty).Split(
            separator,
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}
