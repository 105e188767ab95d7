/*
 * Code-behind for the transport view; its constructor only loads the XAML content.
 */
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class TransportView : UserControl
    {
    public TransportView()
        {
        InitializeComponent();
        }
    }
