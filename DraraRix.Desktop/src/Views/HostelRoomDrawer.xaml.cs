/*
 * Code-behind that only loads the hostel room drawer's XAML content.
 */
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class HostelRoomDrawer : UserControl
{
    public HostelRoomDrawer() { InitializeComponent(); }
}
