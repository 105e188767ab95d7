/*
 * Code-behind for the exam detail view; it only loads its XAML.
 */
using System.Windows.Controls;
using DraraRix.Desktop.ViewModels;
namespace DraraRix.Desktop.Views;

public partial class ExamDetailView : UserControl
{
    public ExamDetailView() { InitializeComponent(); }
}
