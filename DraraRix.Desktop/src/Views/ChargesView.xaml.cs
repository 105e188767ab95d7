/*
 * Code-behind for a XAML user control that only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class ChargesView : UserControl
{
    public ChargesView()
    {
        this.InitializeComponent();
    }
}
