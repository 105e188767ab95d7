/*
 * Code-behind for the document branding view. It asks the user to confirm before calling the view
 * model's ResetAsync, and opens the current preview document in a separate, larger window. Neither
 * handler does anything unless DataContext is a DocumentsBrandingViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;
namespace DraraRix.Desktop.Views;

public partial class DocumentsBrandingView : UserControl
{
    public DocumentsBrandingView() { InitializeComponent(); }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not DocumentsBrandingViewModel vm) return;
        // Only OK goes ahead; Cancel or closing the box leaves the layout untouched.
        if (MessageBox.Show(Window.GetWindow(this),
                L.Instance.Get("Put back the built-in layout as a draft? Your published layout stays until you publish."),
                L.Instance.Get("Reset to default"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await vm.ResetAsync();
    }

    private void OpenFull_Click(object sender, RoutedEventArgs e)
    {
        // Without a preview document there is nothing to open.
        if (DataContext is not DocumentsBrandingViewModel vm || vm.PreviewDocument is null) return;

        // Owned by the containing window so it centres on it; Show keeps it modeless, and it
        // displays the view model's preview document itself.
        var window = new Window
        {
            Owner = Window.GetWindow(this), Title = vm.PreviewLabel, Width = 1100, Height = 860,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)FindResource("Ink100Brush"),
            Content = new DocumentViewer { Document = vm.PreviewDocument }
        };
        window.Show();
    }
}
