/*
 * Code-behind for the dues report view; it only loads the XAML, with no logic of its own.
 */
using System.Windows.Controls;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;
namespace DraraRix.Desktop.Views;

public partial class DuesReportView : UserControl
{
    public DuesReportView()
    {
        InitializeComponent();
    }
}
