/*
 * Code-behind for the admissions view; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class AdmissionsView : UserControl
{
    public AdmissionsView() => InitializeComponent();
}
