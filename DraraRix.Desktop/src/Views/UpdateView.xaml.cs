using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

/// <summary>The software-update page; behaviour lives in its view model.</summary>
public partial class UpdateView : UserControl
{
    public UpdateView() => InitializeComponent();
}
