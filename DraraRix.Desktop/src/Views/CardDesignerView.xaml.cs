/*
 * Code-behind for the card designer. Drag events from a design box's thumbs start, update and end
 * a move or resize in the view model, and key presses on the card are passed to it as well. The
 * pointer position relative to Card is stored when a drag starts. Each delta then sends the total
 * offset from that point, not the step since the previous event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class CardDesignerView : UserControl
{
    private Point _start;

    public CardDesignerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The hard cast throws if the DataContext is anything other than a CardDesignerViewModel.
    /// </summary>
    CardDesignerViewModel Vm => (CardDesignerViewModel)DataContext;

    private void Begin(object sender)
    {
        // Thumbs whose DataContext is not a DesignBox start no drag.
        if (sender is not FrameworkElement { DataContext: DesignBox box }) return;
        _start = Mouse.GetPosition(Card);
        Vm.BeginDrag(box);
        // Focusing the card sends later arrow and shortcut keys to Card_KeyDown.
        Card.Focus();
    }

    private void Move_Started(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        => Begin(sender);

    private void Resize_Started(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        => Begin(sender);

    private void Move_Delta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        var now = Mouse.GetPosition(Card);
        // Example: a drag started at (100, 50) with the pointer now at (130, 40) sends Drag(30,
        // -10).
        Vm.Drag(now.X - _start.X, now.Y - _start.Y, resize: false);
    }

    private void Resize_Delta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        var now = Mouse.GetPosition(Card);
        Vm.Drag(now.X - _start.X, now.Y - _start.Y, resize: true);
    }

    private void Drag_Completed(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        => Vm.EndDrag();

    private void Card_KeyDown(object sender, KeyEventArgs e)
    {
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Keys the view model does not consume stay unhandled and keep routing.
        if (Vm.OnKey(e.Key, ctrl, shift)) e.Handled = true;
    }

    // Clicking an empty part of the backdrop clears the selection.
    private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that bubble up from a child have a different OriginalSource, so only a hit on the
        // backdrop itself clears the selection.
        if (ReferenceEquals(e.OriginalSource, sender)) Vm.SelectCommand.Execute(null);
    }
}
