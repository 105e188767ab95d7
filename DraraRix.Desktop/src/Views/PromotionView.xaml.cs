using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class PromotionView : UserControl
{
    /// <summary>
    /// Layout comes from the markup loaded here.
    /// </summary>
    public PromotionView() => InitializeComponent();
}
