/*
 * Code-behind for the modules control, which only loads its XAML markup.
 */
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class ModulesView : UserControl
{
    public ModulesView() { InitializeComponent(); }
}
