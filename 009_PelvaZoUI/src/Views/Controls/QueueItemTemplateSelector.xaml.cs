/*
 * Picks a row template for the queue list by item type: group headers, "up next" separators and
 * track entries each get their own template property, set from XAML.
 */
using System.Windows;
using System.Windows.Controls;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.UI.ViewModels;

namespace PelvaZo.UI.Views.Controls;

public class QueueItemTemplateSelector : DataTemplateSelector
{
    public DataTemplate? GroupHeaderTemplate { get; set; }
    public DataTemplate? TrackItemTemplate { get; set; }
    public DataTemplate? UpNextSeparatorTemplate { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        if (item is QueueGroupHeaderViewModel)
        {
            return GroupHeaderTemplate!;
        }

        if (item is QueueUpNextSeparatorViewModel)
        {
            return UpNextSeparatorTemplate!;
        }


        if (item is QueueItemViewModel)
        {
            return TrackItemTemplate!;
        }

        // Items of any other type fall back to the base selector's choice.
        return base.SelectTemplate(item, container);
    }
}
