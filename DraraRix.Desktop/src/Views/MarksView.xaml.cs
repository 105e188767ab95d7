using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class MarksView : UserControl
{
    public MarksView()
    {
        InitializeComponent();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control && DataContext is MarksViewModel vm)
            {
                e.Handled = true;
                // Handled stops the S from also reaching a focused mark box; the save task is
                // fire-and-forget, so errors surface only through the view model.
                _ = vm.SaveAsync(false);
            }
        };
    }

    // Enter/↓ move down · ↑ move up.
    private void Mark_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: MarksRow row } || DataContext is not MarksViewModel vm
            || (e.IsRepeat && e.Key == Key.Enter)) return;
        // Shift or Ctrl combinations are left to the TextBox, for example Shift+Up to extend a
        // selection.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        var step = e.Key is Key.Enter or Key.Down ? 1 : e.Key == Key.Up ? -1 : 0;
        if (step == 0) return;
        e.Handled = true;
        // Out-of-range targets (above the first row, past the last) are ignored by FocusRow.
        FocusRow(vm.Rows.IndexOf(row) + step);
    }

    // Selecting the whole value on focus lets a teacher type a new mark straight away.
    private void Mark_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox tb) tb.SelectAll();
    }

    // A single left click positions the caret; SelectAll on a single press gets undone by
    // the click's own caret placement. Moving focus first, then swallowing that one click,
    // keeps GotKeyboardFocus's select-all in effect while the field is still unfocused.
    private void Mark_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox tb || tb.IsKeyboardFocusWithin) return;
        e.Handled = true;
        tb.Focus();
    }

    // Pasted text is offered to the view model first; when it takes the paste over,
    // the plain paste into the box is cancelled.
    private void Mark_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox { DataContext: MarksRow row } || DataContext is not MarksViewModel vm) return;
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text) return;
        if (vm.Paste(row, text)) e.CancelCommand();
    }

    public void FocusRow(int i)
    {
        // Rows scrolled out of a virtualized list have no container yet, so focusing them silently
        // does nothing.
        if (i < 0 || i >= RowsList.Items.Count) return;
        if (RowsList.ItemContainerGenerator.ContainerFromIndex(i) is not ContentPresenter cp) return;
        var tb = FindBox(cp);
        if (tb == null) return;
        tb.Focus();
        // Scroll so the field comes into view with some breathing space around it.
        tb.BringIntoView(new Rect(0, -40, tb.ActualWidth, tb.ActualHeight + 80));
    }

    private static TextBox? FindBox(DependencyObject parent)
    {
        // Depth-first search returns the first TextBox in each row's template, so the mark box
        // must come before any other TextBox.
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is TextBox tb) return tb;
            var found = FindBox(child);
            if (found != null) return found;
        }
        return null;
    }
}
