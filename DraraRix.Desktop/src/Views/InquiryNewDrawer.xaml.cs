using System.Windows.Controls;

namespace DraraRix.Desktop.Views;

public partial class InquiryNewDrawer : UserControl { public InquiryNewDrawer() { InitializeComponent(); } }
