using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class PayrollRunView : UserControl
{
    /// <summary>
    /// Layout comes from the markup loaded here.
    /// </summary>
    public PayrollRunView() => InitializeComponent();
}
