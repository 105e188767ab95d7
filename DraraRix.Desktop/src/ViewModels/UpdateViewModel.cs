/*
 * Presents the update service's status on the software-update page and lets the user ask it to
 * check or to install. Every shown value is computed live from the monitor's current status, so
 * nothing is cached here. Refresh re-announces all of them together whenever the monitor or the
 * language changes, or after LoadAsync has fetched a fresh status. The two commands hold Working
 * while they wait on the monitor, then report through Message and MessageIsError.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Desktop.Services.AutoUpdate;
using DraraRix.Desktop.Support;
using DraraRix.Update.Pipe;
using System.ComponentModel;
using System.Globalization;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// The software-update page. The update check never runs from here (the desktop app is not
/// an admin and the service holds the locks): the page reads the service's status and lets
/// the director trigger a check or an install.
/// </summary>
public sealed partial class UpdateViewModel : ObservableObject, IPage
{
    private readonly UpdateMonitor _monitor;

    public UpdateViewModel(UpdateMonitor monitor)
    {
        _monitor = monitor;
        // Any property change on the monitor, whichever one, re-announces the whole page, because
        // most shown values read several status fields at once.
        _monitor.PropertyChanged += (_, _) => Refresh();
        // A language switch changes every translated string, including Title and Subtitle, so the
        // whole page is re-announced here too.
        L.Instance.PropertyChanged += (_, _) => Refresh();
    }

    public string Key => "updates";
    public string Title => UpdateWords.Get("Software update");
    public string Subtitle => UpdateWords.Get("DraraRix updates itself, safely and quietly");

    public async Task LoadAsync()
    {
        await _monitor.RefreshAsync();
        Refresh();
    }
    #region Shown

    private UpdateStatus? S => _monitor.Status;
    private AvailableUpdate? A => S?.Available;

    /// <summary>
    /// The monitor can report the service as running before any status has arrived; without a
    /// status the page still counts as missing.
    /// </summary>
    public bool ServiceRunning => _monitor.ServiceRunning && S is not null;
    public bool ServiceMissing => !ServiceRunning;

    public string InstalledVersion => S?.InstalledVersion ?? ShellViewModel.AppVersion;
    public string ChannelText => UpdateWords.Get(S?.Channel == "beta" ? "Beta" : "Stable");
    public string RoleText => UpdateWords.Get(S?.Role == "counter" ? "Counter workstation" : "Campus host");
    public string SourceText => UpdateWords.Get(S?.Role == "counter" ? "from the campus host" : "from DraraRix online");
    public string LastCheckText => S?.LastCheck is { } t ? Ago(t) : UpdateWords.Get("Never");

    // The clean states the page focuses on: when nothing special is happening, the page says
    // so plainly instead of leaving the screen empty.
    public string HeroLine => !ServiceRunning
        ? UpdateWords.Get("Automatic updates are not running on this computer")
        : UpdateWords.Get("Automatic updates are on");

    /// <summary>
    /// Up to date needs all four conditions at once: a running service, nothing available, nothing
    /// installing and no failing check.
    /// </summary>
    public bool UpToDate => ServiceRunning && A is null && S?.Installing is null && !CheckFailing;
    /// <summary>
    /// A check is failing when the last check has no success recorded or its last success is older.
    /// Example: LastCheck 10:00 with LastCheckOk 09:00 gives true. With no LastCheck at all the
    /// result is false.
    /// </summary>
    public bool CheckFailing => S is { LastCheck: not null } && (S.LastCheckOk is not { } ok || ok < S.LastCheck);
    public bool HasUpdate => ServiceRunning && (A is not null || S?.Installing is not null);
    public bool Downloading => A?.State == "downloading";
    public bool Ready => A?.State == "ready";
    public bool Required => A?.Required ?? false;
    /// <summary>
    /// A size of zero or less yields 0 rather than dividing by zero. Example: 52,428,800 of
    /// 104,857,600 bytes gives 50.0.
    /// </summary>
    public double Percent => A is null || A.Size <= 0 ? 0 : Math.Round(100.0 * A.Received / A.Size, 1);

    public string UpdateTitle
    {
        get
        {
            // An install in progress wins over an available update, so the title never offers a
            // version that is already being installed.
            if (S?.Installing is { } i)
            {
                return UpdateWords.T("DraraRix :version is being installed", ("version", i.Version));
            }
            if (A is not null)
            {
                return A.State == "downloading"
                    ? UpdateWords.T("Downloading DraraRix :version", ("version", A.Version))
                    : UpdateWords.T("DraraRix :version is ready to install", ("version", A.Version));
            }
            return "";
        }
    }

    public string UpdateDetail
    {
        get
        {
            if (A is null)
            {
                return "";
            }
            if (A.State == "downloading")
            {
                return UpdateWords.T(":done of :total MB · slowly while someone is working",
                    ("done", Mb(A.Received)), ("total", Mb(A.Size)));
            }
            // Any InstallWhen value other than the three listed, null included, gets the default
            // closing-or-overnight text.
            return A.InstallWhen switch
            {
                "soon" => UpdateWords.Get("It installs in a moment: nobody is working."),
                "when-idle" => UpdateWords.Get("This counter updates to match the campus server as soon as DraraRix is left idle."),
                "requested" => UpdateWords.Get("DraraRix is closing for the update."),
                _ => UpdateWords.Get("It installs by itself when DraraRix is closed, or tonight (1 to 5 AM) — never while anyone is working.")
            };
        }
    }

    /// <summary>
    /// The service's reason string is itself passed through translation before it goes into the
    /// sentence; an empty reason shows nothing.
    /// </summary>
    public string? WaitingText => Ready && S?.WaitingFor is { Length: > 0 } w
        ? UpdateWords.T("Waiting: :reason.", ("reason", UpdateWords.Get(w)))
        : null;

    public string Notes => A?.Notes ?? "";
    public bool HasNotes => Notes.Length > 0;
    public string NotesTitle => A is null ? "" : UpdateWords.T("What's new in :version", ("version", A.Version));

    /// <summary>
    /// The missing-release-key note appears only when no update is available and the service
    /// reports no problem of its own; otherwise the service's problem, possibly null, is shown.
    /// </summary>
    public string? Problem => S?.NoReleaseKey == true && A is null && S.Problem is null
        ? UpdateWords.Get("This build has no release key yet: it checks for updates but installs nothing by itself.")
        : S?.Problem;

    public bool HasProblem => ServiceRunning && !string.IsNullOrEmpty(Problem);
    /// <summary>
    /// Installing needs a ready download, no install already running and the monitor's permission;
    /// without that permission, InstallNeedsAdmin shows instead.
    /// </summary>
    public bool CanInstallNow => Ready && S?.Installing is null && _monitor.CanInstall;
    public bool InstallNeedsAdmin => Ready && !_monitor.CanInstall;

    /// <summary>
    /// Every property the page binds to changes the same way, so one notification covers
    /// them all when the service reports a new status.
    /// </summary>
    private void Refresh()
    {
        // A bound property left out of this list would not update on screen when the status
        // changes.
        foreach (var name in new[]
        {
            nameof(ServiceRunning), nameof(ServiceMissing), nameof(InstalledVersion), nameof(ChannelText),
            nameof(RoleText), nameof(SourceText), nameof(LastCheckText), nameof(HeroLine), nameof(UpToDate),
            nameof(HasUpdate), nameof(Downloading), nameof(Ready), nameof(Required), nameof(Percent),
            nameof(UpdateTitle), nameof(UpdateDetail), nameof(WaitingText), nameof(Notes), nameof(HasNotes), nameof(NotesTitle),
            nameof(Problem), nameof(HasProblem), nameof(CanInstallNow), nameof(InstallNeedsAdmin), nameof(Title),
            nameof(Subtitle)
        })
        {
            OnPropertyChanged(new PropertyChangedEventArgs(name));
        }
    }

    #endregion Shown
    #region Actions

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _messageIsError;

    [ObservableProperty]
    private bool _working;

    [RelayCommand]
    private async Task CheckNowAsync()
    {
        Working = true;
        try
        {
            // A null response means the service could not be reached, which is separate from a
            // refusal.
            var response = await _monitor.CheckNowAsync();
            if (response is null)
            {
                Message = UpdateWords.Get("The DraraRix Update service is not running. DraraRix keeps working as it is; new versions come with the installer until the service runs again (run the DraraRix setup once more to repair it).");
                MessageIsError = true;
            }
            else if (!response.Accepted)
            {
                // Refusals are an answer, not an error.
                Message = UpdateWords.Get(response.Reason ?? "DraraRix checked a moment ago.");
                MessageIsError = false;
            }
            else
            {
                // The check runs in the service: keep looking for the answer a few seconds.
                Message = UpdateWords.Get("Checking for updates…");
                MessageIsError = false;
            }
            // The four-second pause runs whatever the outcome, then one refresh picks up the
            // service's answer; Working stays true throughout.
            await Task.Delay(4000);
            await _monitor.RefreshAsync();
        }
        finally
        {
            // Resetting in finally keeps the page usable if the monitor call throws.
            Working = false;
        }
    }

    [RelayCommand]
    private async Task InstallNowAsync()
    {
        Working = true;
        try
        {
            // Asking the service to close the app for the update is a request.
            var problem = await _monitor.CloseForUpdateAsync("admin", true);
            if (problem is not null)
            {
                Message = UpdateWords.Get(problem);
                MessageIsError = true;
            }
        }
        finally
        {
            Working = false;
        }
    }

    #endregion Actions
    #region Formatting

    /// <summary>
    /// Divides by 1,048,576 and keeps one decimal with invariant digits. Example: 157,286,400 bytes
    /// gives "150.0".
    /// </summary>
    private static string Mb(long bytes) => (bytes / 1_048_576.0).ToString("0.0", CultureInfo.InvariantCulture);

    private static string Ago(DateTimeOffset t)
    {
        // Minutes are truncated toward zero. Example: 90.7 minutes gives "90 minutes ago". A time
        // in the future gives a negative count and so reads "just now".
        var minutes = (int)(DateTimeOffset.Now - t).TotalMinutes;
        if (minutes < 1) return UpdateWords.Get("just now");
        if (minutes < 120) return minutes.ToString(CultureInfo.InvariantCulture) + " " + UpdateWords.Get("minutes ago");
        // From two hours on, the local date and time are shown with invariant month names instead.
        return t.ToLocalTime().ToString("d MMM, h:mm tt", CultureInfo.InvariantCulture);
    }

    #endregion Formatting
}
