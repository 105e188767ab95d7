/*
 * Lets a pager react to keyboard shortcuts anywhere inside its enclosing UserControl page, not
 * only when it has focus. On Loaded it finds that ancestor and subscribes to its PreviewKeyDown;
 * on Unloaded it unsubscribes, so an unloaded pager no longer reacts. Each key goes to the
 * ListPager in DataContext, which decides whether to consume it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Controls;

public partial class Pager : UserControl
{
    private UIElement? _host;

    public Pager()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // With no UserControl ancestor, no keys are hooked.
            _host = HostOf(this);
            if (_host != null) _host.PreviewKeyDown += HostKeyDown;
        };
        Unloaded += (_, _) =>
        {
            if (_host != null) _host.PreviewKeyDown -= HostKeyDown;
            _host = null;
        };
    }

    private void HostKeyDown(object sender, KeyEventArgs e)
    {
        // Keys already handled, a DataContext that is not a ListPager, and a hidden pager all
        // leave the key alone.
        if (e.Handled || DataContext is not ListPager pager || !IsVisible) return;
        // Multi-line text entry and the combo's open list own their keys.
        if (e.OriginalSource is TextBox { AcceptsReturn: true }
            || e.OriginalSource is ComboBox { IsDropDownOpen: true } or ComboBoxItem) return;
        // Alt combinations arrive as Key.System with the real key in SystemKey, so they are
        // unwrapped before HandleKey.
        if (pager.HandleKey(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers))
            e.Handled = true;
    }

    /// <summary>The page's own root (a UserControl) — pager keys scope to it, not the window.</summary>
    private static UIElement? HostOf(DependencyObject start)
    {
        UIElement? host = null;
        // The walk starts at the parent, so the pager itself, though a UserControl, is never
        // picked.
        for (var p = VisualTreeHelper.GetParent(start); p != null; p = VisualTreeHelper.GetParent(p))
            if (p is UserControl uc) { host = uc; break; }
        return host;
    }
}
