/*
 * Code-behind for the monthly fees control; the constructor just loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class MonthlyFeesView : UserControl
{
    public MonthlyFeesView()
    {
        InitializeComponent();
    }
}
