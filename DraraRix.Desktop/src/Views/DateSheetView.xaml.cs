using System.Windows.Controls;
namespace DraraRix.Desktop.Views;
public partial class DateSheetView : UserControl { public DateSheetView() => InitializeComponent(); }
