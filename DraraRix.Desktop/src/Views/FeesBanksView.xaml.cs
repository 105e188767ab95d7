/*
 * Passes mouse-wheel scrolling from a grid on to that grid's visual parent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

/// <summary>Fees and banks view.</summary>
public partial class FeesBanksView
{
    public FeesBanksView() => InitializeComponent();

    private void Grid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled) return;
        e.Handled = true;
        // The event is marked handled here and re-raised as a bubbling MouseWheel on the parent,
        // so the enclosing container scrolls instead of the grid.
        if (VisualTreeHelper.GetParent((DependencyObject)sender) is UIElement parent) parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = MouseWheelEvent, Source = sender });
    }
}
