using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

/// <summary>
/// The people with a sign-in and the roles they hold; markup only.
/// </summary>
public partial class UsersRolesView : UserControl
{
    public UsersRolesView() => InitializeComponent();
}
