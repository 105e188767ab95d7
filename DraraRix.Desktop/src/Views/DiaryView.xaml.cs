using System.Windows.Controls;
namespace DraraRix.Desktop.Views;
public partial class DiaryView : UserControl { public DiaryView() => InitializeComponent(); }
