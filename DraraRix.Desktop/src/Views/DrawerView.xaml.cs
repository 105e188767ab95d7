/*
 * Code-behind for the drawer view; it only loads the XAML, so its behaviour comes from markup and
 * bindings.
 */
using System.Windows.Controls;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;
namespace DraraRix.Desktop.Views;

public partial class DrawerView : UserControl
{
    public DrawerView()
    {
        InitializeComponent();
    }
}
