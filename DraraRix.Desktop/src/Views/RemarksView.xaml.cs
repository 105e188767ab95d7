using System.Windows.Controls;
namespace DraraRix.Desktop.Views;

/// <summary>The remarks and conduct sheet of one section.</summary>
public partial class RemarksView : UserControl
{
    public RemarksView() { InitializeComponent(); }
}
