/*
 * Code-behind for the attendance today view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class AttendanceTodayView : UserControl
{
    public AttendanceTodayView() => InitializeComponent();
}
