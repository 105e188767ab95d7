using System.Windows;
using DraraRix.Desktop.Services.AutoUpdate;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.Views;

/// <summary>
/// The full window shown while an update installs: what is happening now, that it is ready,
/// or that it went back to the version before.
/// </summary>
public partial class UpdateProgressWindow : Window
{
    public enum Look { Working, Ready, WentBack }

    public UpdateProgressWindow()
    {
        InitializeComponent();
        FlowDirection = L.Instance.IsUrdu ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    /// <summary>Sets the look and the phase; the caller shows the window.</summary>
    public void Show(Look look, string phase, string from, string to, string role)
    {
        RoleText.Text = UpdateWords.Get(role == "counter" ? "Counter workstation" : "Campus host");
        TitleText.Text = look switch
        {
            Look.Ready => UpdateWords.T("DraraRix :version is ready", ("version", to)),
            Look.WentBack => UpdateWords.Get("The update did not finish"),
            _ => UpdateWords.Get("DraraRix is updating…"),
        };
        PhaseText.Text = look switch
        {
            Look.Ready => UpdateWords.Get("Opening DraraRix…"),
            Look.WentBack => UpdateWords.T("DraraRix :version runs again; nothing was lost. Fenrelia has been told.", ("version", from)),
            _ => phase switch
            {
                "backing_up" => UpdateWords.Get("Backing up the school's data"),
                "installing" => UpdateWords.T("Installing DraraRix :version", ("version", to)),
                "starting" => UpdateWords.Get("Starting DraraRix"),
                "rolling_back" => UpdateWords.T("Going back to DraraRix :version", ("version", from)),
                _ => UpdateWords.Get("Getting ready"),
            },
        };
        NoteText.Text = look == Look.Working
            ? UpdateWords.Get("Do not turn off this computer.") + " " + UpdateWords.Get("DraraRix opens by itself when the update is done. It usually takes a few minutes.")
            : "";
        Runner.IsIndeterminate = look == Look.Working;
        Runner.Value = look == Look.Working ? 0 : 100;
    }

    /// <summary>Stops the running bar where it is.</summary>
    public void Hold() => Runner.IsIndeterminate = false;
}
