/*
 * Sets up a notes panel whose four lists use templates built in code rather than markup, so each
 * shown item gets a fresh control.
 */
using Avalonia.Controls.Templates;

namespace PelvaZo.UI.Avalonia.Views.Controls;

using AvaloniaUserControl = global::Avalonia.Controls.UserControl;

public partial class PlaylistEditorNotesPanel : AvaloniaUserControl
{
    public PlaylistEditorNotesPanel()
    {
        // This must run first, because it loads the list fields from markup, and they are null
        // before it.
        this.InitializeComponent();
        // The lists' items are built in code by the panel's other pieces.
        AiHintsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildBulletItem());
        // Each template ignores its item argument, so the built control gets its data only from
        // the DataContext that Avalonia assigns it.
        GenerationHistoryList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildNoteBlock());
        LearnedPreferencesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildLearnedPreferenceCard());
        ExpansionRecommendationsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildLibraryExpansionRecommendationCard());
    }
}
