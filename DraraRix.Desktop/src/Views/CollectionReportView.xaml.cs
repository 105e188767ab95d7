/*
 * Code-behind for a XAML user control whose constructor does nothing but call InitializeComponent
 * to load its markup.
 */
using System.Windows;
using System.Windows.Controls;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using MessageBox = System.Windows.MessageBox;

namespace DraraRix.Desktop.Views;

public partial class CollectionReportView : UserControl
{
    public CollectionReportView()
    {
        this.InitializeComponent();
    }
}
