using System.Windows.Controls;
namespace DraraRix.Desktop.Views;
public partial class DefaultersView : UserControl { public DefaultersView() => InitializeComponent(); }
