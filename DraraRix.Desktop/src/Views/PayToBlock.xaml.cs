/*
 * Code-behind for a XAML user control; the constructor only loads its markup.
 */
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class PayToBlock : UserControl
{
    public PayToBlock() => InitializeComponent();
}
