/*
 * Builds the settings page's category list and its search results from entries registered at
 * startup, and raises NavigationRequested when an entry is opened. Callers register each entry and
 * then call CompleteRegistration. That keeps only the categories that have at least one entry,
 * selects the first and runs a search. Each change to Query reruns the search, which refills
 * Results and refreshes the two derived flags. Placement separately maps a source name and a
 * section heading to a category ID and an advanced flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
namespace PelvaZo.Presentation.ViewModels;
public sealed partial class SettingsNavigation : ObservableObject
{
    /// <summary>
    /// Fixed display order; CompleteRegistration filters this list but keeps its order.
    /// </summary>
    public static IReadOnlyList<SettingsCategory>AllCategories{get;}=new[]{new SettingsCategory("general","General","Make PelvaZo look and behave the way you prefer."),new SettingsCategory("playback","Playback","Choose how your music sounds and plays."),new SettingsCategory("library","Library & metadata","Manage your library and the information attached to your music."),new SettingsCategory("ai","AI & recommendations","Choose AI assistance and tune music recommendations."),new SettingsCategory("connections","Connections","Connect accounts, access another library, or share yours."),new SettingsCategory("maintenance","Maintenance","Protect your library and manage diagnostics and recovery.")};
    public ObservableCollection<SettingsCategory>Categories{get;}=new();
    public ObservableCollection<SettingsSearchEntry>Results{get;}=new();
    /// <summary>
    /// Every registered entry, with unique Ids because Register enforces it.
    /// </summary>
    private readonly List<SettingsSearchEntry>_entries=new();
    [ObservableProperty]private string query=string.Empty;
    [ObservableProperty]private SettingsCategory?selectedCategory;
    public bool IsSearching=>!string.IsNullOrWhiteSpace(Query);
    /// <summary>
    /// Depends on Results as well as Query, so Search raises its change notification itself.
    /// </summary>
    public bool HasNoResults=>IsSearching&&Results.Count==0;
    public event Action<SettingsSearchEntry>?NavigationRequested;
    partial void OnQueryChanged(string value)=>Search();
    /// <summary>
    /// The duplicate check scans every entry already registered and throws ArgumentException before
    /// anything is added.
    /// </summary>
    public void Register(SettingsSearchEntry entry){if(_entries.Any(e=>e.Id==entry.Id))throw new ArgumentException("Duplicate settings ID",nameof(entry));_entries.Add(entry);}
    /// <summary>
    /// Categories are rebuilt only here. With no entries, Categories ends up empty and
    /// SelectedCategory is null.
    /// </summary>
    public void CompleteRegistration(){Categories.Clear();foreach(var category in AllCategories.Where(c=>_entries.Any(e=>e.CategoryId==c.Id)))Categories.Add(category);SelectedCategory=Categories.FirstOrDefault();Search();}
    /// <summary>
    /// Unregistered entries are ignored. First throws if the entry's category is not in Categories,
    /// for example before CompleteRegistration. Clearing Query empties Results before the event
    /// fires.
    /// </summary>
    public void Open(SettingsSearchEntry entry){if(!_entries.Contains(entry))return;SelectedCategory=Categories.First(c=>c.Id==entry.CategoryId);Query=string.Empty;NavigationRequested?.Invoke(entry);}
    /// <summary>
    /// Every word must appear, case-insensitively, in the label, breadcrumb and keywords joined
    /// with spaces. For example, "cross fade" matches only entries containing both "cross" and
    /// "fade". A blank query yields no words, so Results stays empty and HasNoResults is false.
    /// </summary>
    private void Search(){Results.Clear();var words=Query.Split(' ',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);if(words.Length>0)foreach(var entry in _entries.Where(e=>words.All(word=>$"{e.Label} {e.Breadcrumb} {e.Keywords}".Contains(word,StringComparison.OrdinalIgnoreCase))))Results.Add(entry);OnPropertyChanged(nameof(IsSearching));OnPropertyChanged(nameof(HasNoResults));}
    /// <summary>
    /// Heading tests are case-sensitive. ("Playback","BUFFER SIZE") gives ("playback",false), while
    /// ("Playback","EQUALIZER") gives advanced true. An unknown source falls to
    /// ("maintenance",false).
    /// </summary>
    public static (string Category,bool Advanced)Placement(string source,string heading)=>source switch{
        "Appearance"=>(heading.Contains("FAVORITES")?"library":heading.Contains("CONNECTIVITY")?"connections":"general",true),
        "General"=>(heading.Contains("LIBRARY")||heading.Contains("STARTUP")?"library":"general",true),
        "Notifications"=>("general",false),
        "Playback"=>("playback",!heading.Contains("BUFFER")&&!heading.Contains("CHANNEL")&&!heading.Contains("BEHAVIOUR")),
        "MetadataApi"=>("library",!heading.Contains("SCHEDULE")),
        "Normalization"=>("library",false),
        "AiAssisted"=>("ai",heading.Contains("FEATURE")||heading.Contains("ASSISTED")||heading.Contains("SEARCH")),
        "Similarity"=>("ai",heading.Contains("PROVIDER")),
        "Connectors"or"RemoteConnection"or"RemoteServer"=>("connections",false),
        _=>("maintenance",false)};
}
