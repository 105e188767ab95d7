/*
 * Code-behind for the attendance settings view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class AttendanceSettingsView : UserControl
{
    public AttendanceSettingsView() => InitializeComponent();
}
