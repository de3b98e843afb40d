/*
 * Builds the settings body in code: a search box, the search results and the category list on the
 * left, and a scrolling stack of pages on the right. Add gives each page its view model, tags it
 * with its source and registers a search entry under the category that Placement returns.
 * Selecting a category refills the stack with the pages of that category. Picking a search result
 * calls Navigation.Open, and the NavigationRequested handler finds the page whose Tag matches the
 * entry's SectionId and brings that page into view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Views.Controls;

/// <summary>
/// The settings dialog's body: a search box and the category list on the left, the pages of the
/// selected category on the right. Each added page is registered with <see cref="Navigation"/>
/// under the category that <see cref="SettingsNavigation.Placement"/> gives its source.
/// </summary>
public sealed class SettingsBrowser : UserControl
{
    /// <summary>
    /// Pages are kept in the order they were added, and ShowSelectedCategory shows them in that
    /// order.
    /// </summary>
    private readonly List<(string CategoryId, FrameworkElement Page)> _pages = [];
    private readonly StackPanel _content = new();
    private readonly ScrollViewer _scroller;

    public SettingsNavigation Navigation { get; } = new();

    public SettingsBrowser()
    {
        var search = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
        // The binding updates on each keystroke, so Query follows the box as the user types
        // instead of waiting for focus to leave it.
        search.SetBinding(TextBox.TextProperty, new Binding(nameof(SettingsNavigation.Query))
        {
            Source = Navigation,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
        });
        var categories = new ListBox { ItemsSource = Navigation.Categories };
        categories.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(SettingsNavigation.SelectedCategory)) { Source = Navigation });
        var results = new ListBox { ItemsSource = Navigation.Results };
        results.SelectionChanged += (_, _) =>
        {
            if (results.SelectedItem is SettingsSearchEntry entry)
                Navigation.Open(entry);
        };

        var left = new DockPanel { Width = 220, Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(search, Dock.Top);
        DockPanel.SetDock(results, Dock.Bottom);
        left.Children.Add(search);
        left.Children.Add(results);
        // The categories list is added last, so by default it fills the space left between the
        // search box at the top and the results at the bottom.
        left.Children.Add(categories);

        _scroller = new ScrollViewer { Content = _content };
        var root = new DockPanel();
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(left);
        root.Children.Add(_scroller);
        Content = root;

        Navigation.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsNavigation.SelectedCategory))
                ShowSelectedCategory();
        };
        Navigation.NavigationRequested += entry =>
        {
            // When no page matches, FirstOrDefault returns a default tuple whose Page is null, and
            // the ?. then skips the scroll.
            var page = _pages.FirstOrDefault(p => (string)p.Page.Tag == entry.SectionId).Page;
            page?.BringIntoView();
        };
    }

    /// <summary>Adds a settings page from <paramref name="source"/> (e.g. "Playback").</summary>
    public void Add(string source, FrameworkElement page, object viewModel)
    {
        page.DataContext = viewModel;
        page.Tag = source;
        // Only the category is used. The second part of the result is discarded.
        var (categoryId, _) = SettingsNavigation.Placement(source, string.Empty);
        Navigation.Register(new SettingsSearchEntry(
            source,
            categoryId,
            source,
            source,
            SettingsNavigation.AllCategories.First(c => c.Id == categoryId).Title,
            source));
        _pages.Add((categoryId, page));
    }

    private void ShowSelectedCategory()
    {
        _content.Children.Clear();
        var id = Navigation.SelectedCategory?.Id;
        foreach (var (categoryId, page) in _pages.Where(p => p.CategoryId == id))
            _content.Children.Add(page);
        // The view scrolls back to the top, so a newly selected category starts at its first page.
        _scroller.ScrollToTop();
    }
}
