/*
 * Binds the shell view model as DataContext and handles window-wide shortcuts in PreviewKeyDown,
 * before child controls see them: Escape closes an open drawer, Ctrl+K focuses menu search, F1
 * opens help and F2 opens the counter; a backdrop click also closes the drawer.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop;

public partial class MainWindow : Window
{
    public MainWindow(ShellViewModel shell)
    {
        InitializeComponent();
        DataContext = shell;
    }

    ShellViewModel Shell => (ShellViewModel)DataContext;

    async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While disconnected no shortcut is marked handled, so every key reaches the LAN screen.
        if (!Shell.Connected) return; // LAN screen owns its own keys
        if (e.Key == Key.Escape && Shell.Drawer != null)
        {
            e.Handled = true;
            Shell.CloseDrawer();
            return;
        }
        if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            // A compact menu is expanded and laid out first so the search box can take focus.
            if (DataContext is ShellViewModel sh && sh.MenuCompact) { sh.MenuCompact = false; UpdateLayout(); }
            MenuSearch.Focus();
            MenuSearch.SelectAll();
            return;
        }
        if (e.Key == Key.F1)
        {
            e.Handled = true;
            await Shell.OpenHelpAsync(null);
            return;
        }
        // When the counter is already the page or fees.collect is absent, F2 is left unhandled.
        if (e.Key == Key.F2 && Shell.Page is not CounterViewModel
            && Shell.Permissions.Contains("fees.collect"))
        {
            e.Handled = true;
            await Shell.OpenCounterAsync();
        }
    }

    void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
        => Shell.CloseDrawer();
}
