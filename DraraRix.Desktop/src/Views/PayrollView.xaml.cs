using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class PayrollView : UserControl
{
    /// <summary>
    /// Layout comes from the markup loaded here.
    /// </summary>
    public PayrollView() => InitializeComponent();
}
