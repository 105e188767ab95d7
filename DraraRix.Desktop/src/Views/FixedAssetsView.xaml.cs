/*
 * Code-behind for the fixed assets view; the constructor only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

/// <summary>Fixed assets view.</summary>
public partial class FixedAssetsView
{
    public FixedAssetsView() => InitializeComponent();
}
