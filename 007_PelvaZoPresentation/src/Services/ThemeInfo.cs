namespace PelvaZo.Presentation.Services
{
    /// <summary>
    /// One selectable theme: Key is what ApplyTheme takes, DisplayName what the picker shows.
    /// </summary>
    public sealed record ThemeInfo(string Key, string DisplayName, bool IsLight);
}
