/*
 * Code-behind for the bank review view; its constructor just loads the XAML markup.
 */
using System.Windows.Controls;
using DraraRix.Desktop.Support;
using System.Text.Json;
using System.Windows;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class BankReviewView : UserControl
{
    public BankReviewView() => InitializeComponent();
}
