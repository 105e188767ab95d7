using System.Windows;
using DraraRix.Desktop.Services.AutoUpdate;
using DraraRix.Desktop.Support;
using DraraRix.Update.Pipe;

namespace DraraRix.Desktop.Views;

/// <summary>
/// Tells the user a required update is ready; an administrator may install it at once, anyone
/// else is told it installs by itself at the next quiet moment.
/// </summary>
public partial class UpdateRequiredWindow : Window
{
    private UpdateMonitor? _monitor;

    public UpdateRequiredWindow()
    {
        InitializeComponent();
        FlowDirection = L.Instance.IsUrdu ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    /// <summary>With show false the window is built but not shown.</summary>
    public static UpdateRequiredWindow Open(Window owner, UpdateMonitor? monitor, AvailableUpdate update, bool canInstall, bool show = true)
    {
        var w = new UpdateRequiredWindow { Owner = owner, _monitor = monitor };
        w.BodyText.Text = UpdateWords.T("DraraRix :version fixes something important. Install it now, or it installs by itself at the next quiet moment — never in the middle of work.", ("version", update.Version));
        w.NotesTitle.Text = update.Notes.Length > 0 ? UpdateWords.T("What's new in :version", ("version", update.Version)) : "";
        w.NotesText.Text = update.Notes;
        w.InstallButton.Visibility = canInstall ? Visibility.Visible : Visibility.Collapsed;
        w.AdminText.Visibility = canInstall ? Visibility.Collapsed : Visibility.Visible;
        if (show) w.Show();
        return w;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_monitor is null) return;
        InstallButton.IsEnabled = false;
        // The service is asked to install; the app closes for it when it accepts.
        var problem = await _monitor.CloseForUpdateAsync("admin", true);
        Problem.Text = problem is null ? "" : UpdateWords.Get(problem);
        InstallButton.IsEnabled = true;
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();
}
