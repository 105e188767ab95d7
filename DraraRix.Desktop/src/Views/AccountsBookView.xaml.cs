/*
 * Code-behind for the accounts book view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class AccountsBookView : UserControl
{
    public AccountsBookView() => InitializeComponent();
}
