using System.Windows.Controls;
namespace DraraRix.Desktop.Views;

/// <summary>The results register of one section.</summary>
public partial class SectionResultsView : UserControl
{
    public SectionResultsView() { InitializeComponent(); }
}
