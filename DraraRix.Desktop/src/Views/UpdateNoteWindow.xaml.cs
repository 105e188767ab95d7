/*
 * Shows a small notice beside the owner window about an update that is either ready to install or
 * just applied. ShowReady and ShowUpdated build the window and fill its texts. Place then
 * positions it once loaded, shows it and starts a 25-second timer whose tick closes it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DraraRix.Desktop.Services.AutoUpdate;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Views;

public partial class UpdateNoteWindow : Window
    {
    /// <summary>
    /// Started by Place, so a note built with show false stays open until Place is called.
    /// </summary>
    private readonly DispatcherTimer _hide = new() { Interval = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Callback for the What's new button; only ShowReady sets it, otherwise it stays null.
    /// </summary>
    private Action? _more;

    public UpdateNoteWindow()
        {
        InitializeComponent();
        FlowDirection = L.Instance.IsUrdu ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        _hide.Tick += (_, _) => Close();
        }

    public static UpdateNoteWindow ShowReady(Window owner, string version, string role, Action openSettings, bool show = true)
        {
        var note = new UpdateNoteWindow { Owner = owner, _more = openSettings };
        note.NoteIcon.Kind = "sparkle";
        note.TitleText.Text = DraraRix.Desktop.Services.AutoUpdate.UpdateWords.T("DraraRix :version is ready", ("version", version));
        // Only the role "counter" gets the counter wording; any other role gets the
        // install-on-close text.
        note.BodyText.Text = role == "counter"
            ? UpdateWords.Get("This counter updates to match the campus server as soon as DraraRix is left idle.")
            : UpdateWords.Get("It installs when DraraRix is closed, or tonight. Your work is never interrupted.");
        note.MoreButton.Content = UpdateWords.Get("What's new");
        note.LaterButton.Content = UpdateWords.Get("Later");
        if (show) note.Place();
        return note;
        }

    public static UpdateNoteWindow ShowUpdated(Window owner, string version, string notes, bool show = true)
        {
        var note = new UpdateNoteWindow { Owner = owner };
        note.NoteIcon.Kind = "seal-check";
        note.TitleText.Text = DraraRix.Desktop.Services.AutoUpdate.UpdateWords.T("Updated to DraraRix :version", ("version", version));
        // Keeps the first two non-empty trimmed lines joined by a space, e.g. "Fix A\n\n Fix B
        // \nFix C" gives "Fix A Fix B".
        var bullets = string.Join(" ", notes.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(2));
        note.BodyText.Text = bullets.Length > 0 ? bullets : UpdateWords.Get("A verified backup was made first. Nothing you need to do.");
        note.BodyText.FlowDirection = FlowDirection.LeftToRight; // release notes are English
        note.Actions.Visibility = Visibility.Collapsed;
        if (show) note.Place();
        return note;
        }

    // Bottom corner of the main window, or of the work area when the main
    // window is maximised; the left corner when reading right to left.
    public void Place()
        {
        // Waits for Loaded because ActualWidth and ActualHeight are only known after layout; Owner
        // must already be set, as both factories do.
        Loaded += (_, _) =>
            {
            var owner = Owner!;
            var area = owner.WindowState == WindowState.Maximized
                ? SystemParameters.WorkArea
                : new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);
            Left = L.Instance.IsUrdu ? area.Left + 12 : area.Right - ActualWidth - 12;
            Top = area.Bottom - ActualHeight - 12;
            };
        Show();
        _hide.Start();
        }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void More_Click(object sender, RoutedEventArgs e)
        {
        _more?.Invoke();
        Close();
        }
    }
