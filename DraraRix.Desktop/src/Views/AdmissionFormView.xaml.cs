/*
 * Code-behind for the admission form view; its constructor only loads the XAML layout.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class AdmissionFormView : UserControl
{
    public AdmissionFormView() => InitializeComponent();
}
