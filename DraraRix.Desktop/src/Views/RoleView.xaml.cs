using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

/// <summary>How this computer is used: the role screen; behaviour lives in its view model.</summary>
public partial class RoleView : UserControl
{
    public RoleView() => InitializeComponent();
}
