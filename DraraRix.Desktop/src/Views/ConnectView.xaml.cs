/*
 * Code-behind for a XAML user control that loads its markup and, once loaded, focuses Address.
 */
using System.Windows;
using System.Windows.Controls;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Views;

public partial class ConnectView : UserControl
{
    public ConnectView()
    {
        this.InitializeComponent();
        Loaded += (_, _) => Address.Focus();
    }
}
