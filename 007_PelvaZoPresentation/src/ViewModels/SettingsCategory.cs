namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// Top-level category in the settings sidebar.
/// </summary>
public sealed record SettingsCategory(
    string Id,
    string Title,
    string Description)
{
    /// <summary>
    /// Shows the title wherever the category is turned into text, such as in list bindings.
    /// </summary>
    public override string ToString() => Title;
}
