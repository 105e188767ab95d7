using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

/// <summary>The Report Center page; behaviour lives in ReportCenterViewModel.</summary>
public partial class ReportCenterView : UserControl
{
    public ReportCenterView() => InitializeComponent();
}
