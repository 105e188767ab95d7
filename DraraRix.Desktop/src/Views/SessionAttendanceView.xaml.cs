using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

/// <summary>Attendance over the session; markup only, bound to SessionAttendanceViewModel.</summary>
public partial class SessionAttendanceView : UserControl
{
    public SessionAttendanceView() => InitializeComponent();
}
