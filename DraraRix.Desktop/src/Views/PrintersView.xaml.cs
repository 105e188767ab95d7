using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class PrintersView : UserControl
{
    /// <summary>
    /// Layout comes from the markup loaded here.
    /// </summary>
    public PrintersView() => InitializeComponent();
}
