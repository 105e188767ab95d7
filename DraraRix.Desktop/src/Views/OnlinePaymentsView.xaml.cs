/*
 * Code-behind for the online payments control, limited to loading its XAML markup.
 */
using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class OnlinePaymentsView : UserControl
{
    public OnlinePaymentsView() { InitializeComponent(); }
}
