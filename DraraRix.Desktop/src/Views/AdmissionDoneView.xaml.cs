/*
 * Code-behind for the admission-done view, whose constructor only loads the XAML-defined layout
 * and does nothing else.
 */
using System.Windows;
using System.Windows.Controls;
using DraraRix.Desktop.Support;
using IOPath = System.IO.Path;
using DraraRix.Desktop.ViewModels;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;

namespace DraraRix.Desktop.Views;

public partial class AdmissionDoneView : UserControl
{
    public AdmissionDoneView() => InitializeComponent();
}
