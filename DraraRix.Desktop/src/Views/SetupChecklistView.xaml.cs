using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

/// <summary>The setup checklist page; behaviour lives in SetupChecklistViewModel.</summary>
public partial class SetupChecklistView : UserControl
{
    public SetupChecklistView() => InitializeComponent();
}
