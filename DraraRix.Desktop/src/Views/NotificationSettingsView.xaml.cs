using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DraraRix.Desktop.Views;

// Inserts a tapped {placeholder} chip into the template box that sits in the same rule card,
// at the caret. The card is found by walking up to the nearest Grid tagged "rule".
public partial class NotificationSettingsView : UserControl
{
    public NotificationSettingsView() { InitializeComponent(); }

    private void InsertPlaceholder(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Content: string placeholder }) return;
        DependencyObject? parent = sender as DependencyObject;
        // Stops at the first Grid tagged "rule"; untagged Grids on the way are passed over.
        while (parent != null && (parent is not Grid { Tag: string tag } || tag != "rule"))
            parent = VisualTreeHelper.GetParent(parent);
        // A chip outside any rule card inserts nothing.
        if (parent == null) return;
        // The card's first TextBox in depth-first order receives the text, so the template box
        // must be its first TextBox.
        var box = Find<TextBox>(parent);
        if (box == null) return;
        var i = box.SelectionStart;
        // Clearing the selection first makes a chip replace selected text, like typing would.
        box.SelectedText = "";
        // Min guards the caret against text shortened by the clearing step.
        box.Text = box.Text.Insert(Math.Min(i, box.Text.Length), placeholder);
        // Caret lands after the chip: inserting "{name}" at 3 puts it at 9.
        box.Focus(); box.CaretIndex = Math.Min(i + placeholder.Length, box.Text.Length);
    }

    private static T? Find<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var c = VisualTreeHelper.GetChild(parent, i);
            if (c is T t) return t;
            if (Find<T>(c) is { } found) return found;
        }
        return null;
    }
}
