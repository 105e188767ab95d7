/*
 * Code-behind for a XAML user control whose constructor only calls InitializeComponent to build
 * the markup-defined tree.
 */
using System.Windows;
using System.Windows.Controls;
using DraraRix.Client;
using DraraRix.Desktop.Support;
using MessageBox = System.Windows.MessageBox;

namespace DraraRix.Desktop.Views;

public partial class ClassesSettingsView : UserControl
{
    public ClassesSettingsView()
    {
        this.InitializeComponent();
    }
}
