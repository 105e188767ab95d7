using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

/// <summary>
/// The attendance register: a list of student rows marked from the keyboard. P, A, L and V set
/// the mark (present, absent, late, leave) and move down; Enter/Down and Up move between rows.
/// XAML lives in <c>registerview.xaml</c>.
/// </summary>
public partial class RegisterView : UserControl
{
    public RegisterView()
    {
        InitializeComponent();
    }

    // Marks the row the key came from, then moves focus to the next or previous row.
    private void Rows_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys pressed outside a student row, or before the view model is attached, pass through
        // untouched.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is not RegisterStudentRow row
            || DataContext is not RegisterViewModel vm) return;
        // Any modifier, such as Ctrl+P or Shift+A, is left to other handlers and never marks a
        // row.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        var mark = e.Key switch
        {
            Key.P => "present",
            Key.A => "absent",
            Key.L => "late",
            Key.V => "leave",
            _ => null,
        };
        // A mark key also advances one row; Enter and Down advance, Up goes back, anything else is
        // 0.
        var step = mark is not null || e.Key is Key.Enter or Key.Down ? 1
            : e.Key == Key.Up ? -1 : 0;
        if (mark is not null) row.Mark = mark;
        // Unhandled keys keep normal behaviour, so typing in the row is not swallowed.
        if (step == 0) return;
        e.Handled = true;
        // Moving past the first or last row is ignored by FocusRow's bounds check.
        FocusRow(vm.Rows.IndexOf(row) + step);
    }

    /// <summary>Move keyboard focus to a row, scrolling it into view.</summary>
    public void FocusRow(int i)
    {
        if (i < 0 || i >= RowsList.Items.Count) return;
        // A row scrolled out of a virtualised list may have no container yet; focus then stays
        // where it is.
        if (RowsList.ItemContainerGenerator.ContainerFromIndex(i) is not ContentPresenter presenter)
            return;
        // Forces the template so the row element exists as the presenter's first child before it
        // is focused.
        presenter.ApplyTemplate();
        if (VisualTreeHelper.GetChildrenCount(presenter) > 0
            && VisualTreeHelper.GetChild(presenter, 0) is FrameworkElement row)
        {
            row.Focus();
            row.BringIntoView();
        }
    }

    // Clicking a row focuses it.
    private void Row_MouseDown(object sender, MouseButtonEventArgs e) =>
        ((FrameworkElement)sender).Focus();
}
