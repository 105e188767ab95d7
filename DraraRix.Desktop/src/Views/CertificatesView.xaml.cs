/*
 * Code-behind for a XAML user control; its constructor just calls InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using DraraRix.Client;

namespace DraraRix.Desktop.Views;

public partial class CertificatesView : UserControl
{
    public CertificatesView()
    {
        this.InitializeComponent();
    }
}
