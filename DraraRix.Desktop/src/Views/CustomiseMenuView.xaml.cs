using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class CustomiseMenuView : UserControl
{
    /// <summary>The one drag vocabulary the three lists share: what's on the dragboard, and which
    /// kind of drop target accepts it. An item moves within the arrangement or onto an area;
    /// an area may be placed between areas; a favourite moves among favourites — nothing
    /// crosses into or out of favourites.</summary>
    private sealed record Drag(string Kind, object Value);
    private const string Format = "DraraRix.MenuDrag";

    public CustomiseMenuView() => InitializeComponent();

    CustomiseMenuViewModel? Vm => DataContext as CustomiseMenuViewModel;

    /// <summary>MouseLeftButtonDown on each drag handle: remember where the press landed and what
    /// the handle carries (Tag), so the move handler can tell a drag from a click.</summary>
    void Handle_Down(object sender, MouseButtonEventArgs e)
    {
        _start = e.GetPosition(this);
        _picked = (sender as FrameworkElement)?.Tag;
    }

    private Point _start;
    private object? _picked;      // the handle's Tag at mouse-down, if any

    void Handle_Move(object sender, MouseEventArgs e)
    {
        // A press ends with the button's release, so it can't start a drag later.
        if (e.LeftButton != MouseButtonState.Pressed) _picked = null;
        if (e.LeftButton != MouseButtonState.Pressed || _picked == null
            || sender is not FrameworkElement box || !ReferenceEquals(box.Tag, _picked))
            return;
        var now = e.GetPosition(this);
        // A drag starts only once the pointer passes the system threshold on either axis. A
        // smaller move is treated as a click.
        if (System.Math.Abs(now.X - _start.X) < SystemParameters.MinimumHorizontalDragDistance
            && System.Math.Abs(now.Y - _start.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        var picked = _picked;
        // Cleared before the drag starts, so one press starts at most one drag. Further move
        // events during or after the drag return early until the next press.
        _picked = null;
        // Favourite rows carry the same MenuEditItem type as arrangement rows. Only where the
        // handle sits tells them apart, which keeps favourites from crossing into areas.
        Drag drag = picked is MenuEditItem entry && IsFavouriteRow(box)
            ? new("favourite", entry)
            : new(picked is MenuEditGroup ? "group" : "item", picked);
        DragDrop.DoDragDrop(box, new DataObject(Format, drag), DragDropEffects.Move);
    }

    /// <summary>Whether the drag source lives in the Favourites list — its own drop targets accept
    /// only favourites.</summary>
    private static bool IsFavouriteRow(DependencyObject d)
    {
        // Walks up from the handle to the first ItemsControl showing MenuEditItems under the view
        // model. That list alone decides the answer, and reaching the root without one means "not
        // a favourite".
        for (var node = d; node != null; node = System.Windows.Media.VisualTreeHelper.GetParent(node))
            if (node is ItemsControl items && items.ItemsSource is ObservableCollection<MenuEditItem> source
                && items.DataContext is CustomiseMenuViewModel model)
                return ReferenceEquals(source, model.Favourites);
        return false;
    }

    /// <summary>Marks the edge of the row where the drop would land: the bottom when the pointer
    /// is in its lower half, the top otherwise.</summary>
    static void Mark(Border row, bool below)
    {
        row.BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("Brand500Brush");
        row.BorderThickness = below ? new Thickness(0, 1, 0, 2) : new Thickness(0, 2, 0, 0);
    }

    static void Unmark(Border row)
    {
        row.ClearValue(Border.BorderBrushProperty);
        row.ClearValue(Border.BorderThicknessProperty);
    }

    void Row_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is Border row) Unmark(row);
    }

    void Item_DragOver(object sender, DragEventArgs e)
    {
        var drag = Payload(e);
        e.Effects = drag?.Kind == "item" ? DragDropEffects.Move : DragDropEffects.None;
        if (drag?.Kind == "item" && sender is Border row)
            Mark(row, LowerHalf(e, row));
        // Handled stops an enclosing element's DragOver from replacing these Effects.
        e.Handled = true;
    }

    void Item_Drop(object sender, DragEventArgs e)
    {
        if (sender is not Border row) return;
        Unmark(row);
        e.Handled = true;
        var drag = Payload(e);
        if (drag?.Kind != "item" || drag.Value is not MenuEditItem item
            || row.DataContext is not MenuEditItem anchor || item.Id == anchor.Id) return;
        Vm?.DropItem(item.Id, anchor.Group, anchor.Id, LowerHalf(e, row));
    }

    void Group_DragOver(object sender, DragEventArgs e)
    {
        var drag = Payload(e);
        // An area row accepts both kinds. A group drag marks an edge to show which side it lands
        // on, while an item drag only tints the border because it goes into the area as a whole.
        e.Effects = drag?.Kind is "group" or "item"
            ? DragDropEffects.Move : DragDropEffects.None;
        if (drag?.Kind == "group" && sender is Border row)
        {
            row.BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("Brand500Brush");
            row.BorderThickness = LowerHalf(e, row) ? new Thickness(1, 1, 1, 3) : new Thickness(1, 3, 1, 1);
        }
        else if (drag?.Kind == "item" && sender is Border cell)
            cell.BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("Brand500Brush");
        e.Handled = true;
    }

    void Group_Drop(object sender, DragEventArgs e)
    {
        if (sender is not Border row || row.DataContext is not MenuEditGroup target)
            return;
        Unmark(row);
        e.Handled = true;
        var drag = Payload(e);
        if (drag?.Kind == "group" && drag.Value is MenuEditGroup dragged)
            Vm?.DropGroup(dragged.Key, target.Key, LowerHalf(e, row));
        else if (drag?.Kind == "item" && drag.Value is MenuEditItem item)
            Vm?.DropItem(item.Id, target.Key, null, false);                 // into the area
    }

    void Favourite_DragOver(object sender, DragEventArgs e)
    {
        var drag = Payload(e);
        e.Effects = drag?.Kind == "favourite" ? DragDropEffects.Move : DragDropEffects.None;
        if (drag?.Kind == "favourite" && sender is Border row)
            Mark(row, LowerHalf(e, row));
        e.Handled = true;
    }

    void Favourite_Drop(object sender, DragEventArgs e)
    {
        if (sender is not Border row) return;
        Unmark(row);
        e.Handled = true;
        var drag = Payload(e);
        if (drag?.Kind != "favourite" || drag.Value is not MenuEditItem dragged
            || row.DataContext is not MenuEditItem anchor) return;
        Vm?.DropFavourite(dragged.Id, anchor.Id, LowerHalf(e, row));
    }

    private static Drag? Payload(DragEventArgs e)
        => e.Data.GetDataPresent(Format) ? e.Data.GetData(Format) as Drag : null;

    /// <summary>
    /// Example: for a row 40 high, a pointer at Y 25 is past 20, so the drop goes below the anchor.
    /// Exactly 20 counts as above.
    /// </summary>
    private static bool LowerHalf(DragEventArgs e, FrameworkElement row)
        => e.GetPosition(row).Y > row.ActualHeight / 2;
}
