/*
 * Code-behind for the all-settings view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class AllSettingsView : UserControl
{
    public AllSettingsView() => InitializeComponent();
}
