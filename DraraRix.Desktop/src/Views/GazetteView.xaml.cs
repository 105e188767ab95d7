/*
 * Code-behind that only loads the gazette view's XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class GazetteView : UserControl
{
    public GazetteView()
    {
        InitializeComponent();
    }
}
