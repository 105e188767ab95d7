/*
 * Code-behind for a XAML user control that just loads its markup.
 */
using System.Windows;
using System.Windows.Controls;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Views;

public partial class ConcessionsView : UserControl
{
    public ConcessionsView()
    {
        this.InitializeComponent();
    }
}
