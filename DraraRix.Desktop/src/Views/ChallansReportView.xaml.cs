/*
 * Code-behind for a XAML user control; the constructor does nothing beyond loading its markup.
 */
using System.Windows;
using System.Windows.Controls;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Views;

public partial class ChallansReportView : UserControl
{
    public ChallansReportView()
    {
        this.InitializeComponent();
    }
}
