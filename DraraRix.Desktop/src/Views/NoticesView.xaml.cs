/*
 * Code-behind for the notices control; beyond loading its XAML it adds nothing.
 */
using System.Windows;
using System.Windows.Controls;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class NoticesView : UserControl
{
    public NoticesView() { InitializeComponent(); }
}
