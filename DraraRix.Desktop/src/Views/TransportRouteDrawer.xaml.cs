/*
 * Code-behind for the transport route drawer; it only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class TransportRouteDrawer : UserControl
    {
    public TransportRouteDrawer()
        {
        InitializeComponent();
        }
    }
