namespace PelvaZo.Presentation.ViewModels;

/// <summary>One row in the settings index that the search box filters against.</summary>
public sealed record SettingsSearchEntry(
    string Id,
    string CategoryId,
    string SectionId,
    string Label,
    string Breadcrumb,
    string Keywords)
{
    /// <summary>
    /// Turned into text as label and breadcrumb, for example "Port — Remote &gt; Server".
    /// </summary>
    public override string ToString() => $"{Label} — {Breadcrumb}";
}
