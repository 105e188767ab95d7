/*
 * Code-behind for the attendance corrections view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class AttendanceCorrectionsView : UserControl
{
    public AttendanceCorrectionsView() => InitializeComponent();
}
