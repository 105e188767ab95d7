using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class PrinterHintBar : UserControl
{
    /// <summary>
    /// Layout comes from the markup loaded here.
    /// </summary>
    public PrinterHintBar() => InitializeComponent();
}
