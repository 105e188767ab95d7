using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Discovery;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Update.Roles;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Chooses how this computer is used: main computer, single computer or counter. A counter first finds its
/// main computer on the network and pairs with it by code. The setup itself runs in the provisioner; this
/// screen shows which step it is on, stops on the step that failed and opens the log folder on request.
/// </summary>
public sealed partial class RoleViewModel : ObservableObject
{
    private const int BackPort = 8100;

    private DraraRixApi _api;
    private LocalStore _store;
    private readonly Lazy<ShellViewModel> _shell;
    private RoleEnvironment _env;

    public RoleViewModel(DraraRixApi api, LocalStore store, Lazy<ShellViewModel> shell, RoleEnvironment env)
    {
        _api = api;
        _store = store;
        _shell = shell;
        _env = env;
    }

    /// <summary>Whether the chosen move retires this computer as the main computer (from the role rules).</summary>
    public bool RetireHost { get; set; }
    [ObservableProperty]

    [NotifyPropertyChangedFor(nameof(SearchText), nameof(NothingFound))]
    private bool _searching;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SearchText))]

    private int _asked;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SearchText))]

    private int _toAsk;
    /// <summary>The main computer the counter points at.</summary>
    [ObservableProperty]

    [NotifyPropertyChangedFor(nameof(ContinueText), nameof(HasChosen))]
    private DiscoveredHost? _chosen;
    [ObservableProperty]

    private string _typedAddress = "";
    [ObservableProperty]

    private string? _addressProblem;
    [ObservableProperty]

    private bool _checking;
    [ObservableProperty]

    private string _pairingCode = "";
    [ObservableProperty]

    private string? _pairError;

    private string? _pairedNotice;
    [ObservableProperty]

    private string _mode = "choice";

    partial void OnModeChanged(string value)
    {
        Error = null;
        // Entering the find screen starts a search only the first time and only when none is
        // running; later visits keep the earlier results.
        if (value == "find" && !_searched && !Searching)
        {
            // Not awaited: the search reports through its properties, and the mode change returns
            // at once.
            SearchAsync();
        }
    }

    [ObservableProperty]
    private ComputerRole _target;

    partial void OnTargetChanged(ComputerRole value)
    {
        OnPropertyChanged(nameof(IsHostTarget));
        OnPropertyChanged(nameof(IsSingleTarget));
        OnPropertyChanged(nameof(IsCounterTarget));
        OnPropertyChanged(nameof(SetupTitle));
    }

    [ObservableProperty]
    private string? _error;
    [ObservableProperty]

    private bool _busy;

    partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(SetupTitle));

    [ObservableProperty]

    private bool _failed;

    partial void OnFailedChanged(bool value) => OnPropertyChanged(nameof(SetupTitle));

    [ObservableProperty]

    private string? _detail;
    [ObservableProperty]

    private string? _logDir;
    [ObservableProperty]

    private ComputerRole _current;

    partial void OnCurrentChanged(ComputerRole value)
    {
        OnPropertyChanged(nameof(Changing));
        OnPropertyChanged(nameof(SuggestsHost));
        OnPropertyChanged(nameof(SuggestsSingle));
        OnPropertyChanged(nameof(SuggestsCounter));
    }

    [ObservableProperty]

    private ComputerRole _suggested;

    partial void OnSuggestedChanged(ComputerRole value)
    {
        OnPropertyChanged(nameof(SuggestsHost));
        OnPropertyChanged(nameof(SuggestsSingle));
        OnPropertyChanged(nameof(SuggestsCounter));
    }

    private ComputerRoleInfo? _info;
    private bool _searched;
    private CancellationTokenSource? _search;

    public ObservableCollection<RoleStepItem> Steps { get; } = new();

    public void Prepare(ComputerRoleInfo info)
    {
        _info = info;
        Current = info.Role;
        Suggested = info.Suggested;
        LogDir = _env.ProvisionerFor(info).LogDir;
        // Changing the language relabels the steps even while one is running.
        L.Instance.PropertyChanged += (_, _) => Relabel();
    }

    public bool Changing => Current != ComputerRole.None;

    public bool IsHostTarget => Target == ComputerRole.Host;

    public bool IsSingleTarget => Target == ComputerRole.Single;

    public bool IsCounterTarget => Target == ComputerRole.Counter;

    /// <summary>Only when nothing has been said — an existing arrangement is read on screen, not suggested.</summary>
    public bool SuggestsHost => Suggested == ComputerRole.Host && !Changing;

    public bool SuggestsSingle => Suggested == ComputerRole.Single && !Changing;

    public bool SuggestsCounter => Suggested == ComputerRole.Counter && !Changing;

    public string SetupTitle => L.Instance.Get(Target switch
    {
        ComputerRole.Host when Failed => "The main computer was not set up",
        ComputerRole.Host when Busy => "Setting up the main computer…",
        ComputerRole.Host => "Set up the main computer",
        ComputerRole.Single when Failed => "This computer was not set up",
        ComputerRole.Single when Busy => "Setting up this computer…",
        ComputerRole.Single => "Set up this single computer",
        _ when Failed => "This counter computer was not saved",
        _ => "Saving this counter computer…",
    });

    /// <summary>Re-reads every label so a running setup follows a language change.</summary>
    private void Relabel()
    {
        foreach (var step in Steps)
        {
            step.Relabel();
        }

        OnPropertyChanged(nameof(SetupTitle));
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(ContinueText));
    }

    [RelayCommand]
    private void Choose(string which)
    {
        if (Busy)
        {
            return;
        }

        Target = which switch { "main" => ComputerRole.Host, "single" => ComputerRole.Single, _ => ComputerRole.Counter };
        // A first-time setup (Current is None) passes false rather than HoldsSchool, which may
        // still be unknown.
        var move = RoleRules.Check(Current, Target, Current == ComputerRole.None ? false : HoldsSchool, School);
        if (!move.Allowed)
        {
            // Refusal is expected whenever the move is not allowed; Args may be absent, and then
            // the text is filled with no values.
            Error = L.T(move.Refusal!, (move.Args ?? new Dictionary<string, string>()).Select(a => (a.Key, (object)a.Value)).ToArray());
            return;
        }

        RetireHost = move.RetiresHost;

        // A counter first needs the main computer it points at.
        Mode = Target == ComputerRole.Counter ? "find" : "confirm";
    }

    /// <summary>Whether the running computer already holds the school.</summary>
    public bool? HoldsSchool { get; set; }

    /// <summary>The running computer’s own school.</summary>
    public string? School { get; set; }
    [RelayCommand]
    private void Back()
    {
        if (Busy)
        {
            return;
        }

        // A counter's setup goes back to pairing, pairing goes back to finding, and every other
        // mode returns to the choice.
        Mode = Mode switch { "pair" => "find", "setup" when Target == ComputerRole.Counter => "pair", _ => "choice" };
        Failed = false;
    }

    [RelayCommand]
    private void Language(string locale) => L.Instance.Use(locale);
    [RelayCommand]
    public async Task SetUpAsync()
    {
        if (Busy || _info is null)
        {
            return;
        }

        Busy = true;
        Failed = false;
        Error = null;
        Detail = null;
        Mode = "setup";
        Steps.Clear();
        foreach (var key in ProvisionStatus.StepsFor(Target))
        {
            Steps.Add(new RoleStepItem(key, StepLabel(key)));
        }

        // StepsFor is expected to give at least one step for every target; an empty list throws
        // here, before the try.
        Steps[0].State = "active";
        try
        {
            // A counter is given its main computer’s address.
            var request = Target == ComputerRole.Counter
                ? new ProvisionRequest(ComputerRole.Counter, CounterAddress(), ThisComputer.InstallIdInUse, RetireHost)
                : new ProvisionRequest(Target, null, null, false);
            // Progress reports are raised on the context that created the Progress object, here
            // the UI thread, so Show may change Steps directly.
            var outcome = await _env.ProvisionerFor(_info).RunAsync(request, new Progress<ProvisionStatus>(Show));
            LogDir = outcome.LogDir;
            if (!outcome.Ok)
            {
                Fail(outcome.Error ?? "Setting up this computer did not finish.");
                return;
            }

            // A successful run may end without a "done" report, so every step is closed here
            // before leaving the screen.
            foreach (var step in Steps)
            {
                step.State = "done";
            }

            Current = Target;
            await FinishedAsync(outcome.HttpPort);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Fail(exc.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Marks the step a progress report is about, earlier ones as done (a backup shows beside the migration).</summary>
    public void Show(ProvisionStatus status)
    {
        Detail = status.Message;
        if (status.Failed)
        {
            return; // Fail marks the step it stopped at
        }

        // The provisioner reports a backup as its own step, but the list has no backup row, so it
        // lights the migration row instead.
        var key = status.Step == "backup" ? "migrate" : status.Step;
        // "done" maps one past the last step, so every step is marked done; a key not in the list
        // gives -1 and leaves the steps as they are.
        var at = key == "done" ? Steps.Count : Steps.ToList().FindIndex(s => s.Key == key);
        if (at < 0)
        {
            return;
        }

        for (var i = 0; i < Steps.Count; i++)
        {
            Steps[i].State = i < at ? "done" : i == at ? "active" : "pending";
        }
    }

    /// <summary>Stops on the step that failed, with its plain-words reason.</summary>
    public void Fail(string reason)
    {
        Failed = true;
        Error = L.Instance.Get(reason);
        // The running step is the one that failed; if none is active yet, the first pending one
        // takes the mark. With no steps nothing is marked.
        var at = Steps.FirstOrDefault(s => s.State == "active") ?? Steps.FirstOrDefault(s => s.State == "pending");
        if (at is not null)
        {
            at.State = "failed";
        }
    }

    [RelayCommand]
    private Task RetryAsync() => SetUpAsync();

    /// <summary>Opens the folder of provisioning logs.</summary>
    [RelayCommand]
    private void OpenLogs()
    {
        if (LogDir is null || _env.Pretend)
        {
            return;
        }

        try
        {
            // LogDir may name a log file rather than a folder; then its containing folder is
            // opened.
            var folder = Directory.Exists(LogDir) ? LogDir : Path.GetDirectoryName(LogDir);
            // UseShellExecute lets the shell open a folder path in its file browser; without it,
            // starting a folder would throw.
            Process.Start(new ProcessStartInfo(folder!) { UseShellExecute = true });
        }
        catch (Exception exc) when (exc is System.ComponentModel.Win32Exception or IOException)
        {
            // no folder to show is not a failure worth a window
        }
    }

    private async Task FinishedAsync(int? port)
    {
        if (_env.Pretend)
        {
            // A pretend environment leaves server settings and the session untouched.
            return; // the shell tests stop at the confirmation
        }

        if (Target == ComputerRole.Counter)
        {
            // Chosen is non-null here because a counter setup is reached only through PairAsync or
            // SkipPairing after a host was chosen.
            var main = Chosen!.Server;
            _store.SaveSettings(_store.LoadSettings() with { Server = main });
            _api.Http.BaseAddress = new Uri(main);
            _shell.Value.ShowSignIn(_pairedNotice ?? L.Instance.Get("This computer is now a counter of the main computer. Sign in."));
            return;
        }

        // A main or single computer now serves on this computer itself; start again from a fresh session.
        var local = new Uri($"http://127.0.0.1:{port ?? BackPort}/");
        _store.SaveSettings(_store.LoadSettings() with { Server = local.ToString() });
        // The old session belongs to the previous server, so it is cleared along with the
        // in-memory token before signing in again.
        _store.ClearSession();
        _api.Http.Token = null;
        _api.Http.BaseAddress = local;
        await _shell.Value.ShowSignInOrSetupAsync();
    }

    private static string StepLabel(string key) => key switch
    {
        "check" => "Checking this computer",
        "database" => "Preparing the database",
        "settings" => "Saving the campus server’s settings",
        "migrate" => "Building the school database",
        "service" => "Starting the campus server",
        "network" => "Opening the school network to counter computers",
        _ => "Saving how this computer is used",
    };

    /// <summary>Every main computer found on this network, one card each.</summary>
    public ObservableCollection<FoundHostItem> Found { get; } = new();
    public bool NothingFound => _searched && !Searching && Found.Count == 0;

    public string SearchText => Searching
        ? L.T("Looking for the main computer on this network… :done of :total addresses", ("done", Asked), ("total", ToAsk))
        : Found.Count switch
        {
            0 => L.Instance.Get("No main computer answered on this network."),
            1 => L.Instance.Get("Found the main computer on this network."),
            var count => L.T("Found :count main computers on this network. Choose your school’s.", ("count", count)),
        };

    /// <summary>Whether a computer has been chosen or typed.</summary>
    public bool HasChosen => Chosen is not null;

    public string ContinueText => Chosen is { } host
        ? L.T("Continue with :name", ("name", host.HostName))
        : L.Instance.Get("Continue");

    [RelayCommand]
    public async Task SearchAsync()
    {
        _search?.Cancel();
        _search = new CancellationTokenSource();
        var ct = _search.Token;

        Searching = true;
        Found.Clear();
        // A hand-typed choice survives a new search; only a choice picked from the previous
        // results is cleared.
        if (Chosen is not null && !TypedChosen)
        {
            Chosen = null; // a fresh search means asking the network again
        }

        try
        {
            var progress = new Progress<(int Asked, int Total)>(p =>
            {
                (Asked, ToAsk) = p;
            });
            var hosts = await _env.Discovery.FindAsync(LanDiscovery.Ports(StoredServers()), progress, ct);
            // A search replaced while awaiting drops its results, so they are not added on top of
            // the newer search's list.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            foreach (var host in hosts)
            {
                Found.Add(new FoundHostItem(host));
            }

            // Re-running the search must not take a chosen computer off the screen, and one
            // computer that holds a school is chosen without asking.
            if (Chosen is null)
            {
                // Computers with no school are left out, so exactly one main computer that holds a
                // school is picked without asking; with two or more the user chooses.
                var usable = Found.Where(f => !f.NoSchool).ToList();
                if (usable.Count == 1)
                {
                    Pick(usable[0]);
                }
            }
        }
        finally
        {
            // A search another one has replaced must not put the right one away, or clear what it found afterwards.
            if (!ct.IsCancellationRequested)
            {
                _searched = true;
                Searching = false;
                OnPropertyChanged(nameof(NothingFound));
                OnPropertyChanged(nameof(SearchText));
            }
        }
    }

    private bool TypedChosen { get; set; }
    [RelayCommand]
    private void Pick(FoundHostItem? item)
    {
        if (item is null)
        {
            return;
        }

        foreach (var found in Found)
        {
            found.IsSelected = found == item;
        }

        Chosen = item.Host;
        TypedChosen = false;
        AddressProblem = item.NoSchool
            ? L.Instance.Get("This main computer has no school yet. Set the school up on it first, then pair this counter.")
            : null;
    }

    /// <summary>Checks an address that was typed by hand — including one a search could not reach.</summary>
    [RelayCommand]
    public async Task CheckAddressAsync()
    {
        if (Checking)
        {
            return;
        }

        Checking = true;
        AddressProblem = null;
        try
        {
            var (host, problem) = await _env.Discovery.CheckAsync(TypedAddress);
            if (host is null)
            {
                AddressProblem = L.Instance.Get(problem ?? "No DraraRix main computer answered at that address.");
                return;
            }

            foreach (var found in Found)
            {
                found.IsSelected = false;
            }

            Chosen = host;
            TypedChosen = true;
            if (host.NeedsSetup)
            {
                AddressProblem = L.Instance.Get("This main computer has no school yet. Set the school up on it first, then pair this counter.");
            }
        }
        finally
        {
            Checking = false;
        }
    }

    [RelayCommand]
    private void ContinueToPair()
    {
        if (Chosen is null)
        {
            return;
        }

        if (Chosen.NeedsSetup)
        {
            AddressProblem = L.Instance.Get("This main computer has no school yet. Set the school up on it first, then pair this counter.");
            return;
        }

        // Cancelling also stops its finally block from clearing Searching, so it is reset here.
        _search?.Cancel(); // a search still running must not yank the computer away while the code is being typed
        Searching = false;
        Mode = "pair";
    }

    /// <summary>The addresses remembered on this computer, checked as well.</summary>
    private IReadOnlyList<string> StoredServers()
    {
        // Either entry may be null or empty, for example when Prepare has not run; Ports is handed
        // them as they are.
        return [_store.LoadSettings().Server, _info?.HostAddress!];
    }

    /// <summary>The chosen computer’s address, with its port unless it is the standard one.</summary>
    private string CounterAddress() => Chosen is { } host
        ? host.Port == BackPort ? host.Address : $"{host.Address}:{host.Port}"
        : TypedAddress.Trim(); // Continue cannot run without a choice

    /// <summary>Registers this counter on the main computer with its code, then sets itself up as that counter.</summary>
    [RelayCommand]
    public async Task PairAsync()
    {
        if (Busy || Chosen is null)
        {
            return;
        }

        // Spaces, dashes and other separators are dropped, so "123 456" and "123-456" both give
        // the six digits.
        var code = new string(PairingCode.Where(char.IsAsciiDigit).ToArray());
        if (code.Length != 6)
        {
            PairError = L.Instance.Get("Type the 6-digit code shown on the main computer.");
            return;
        }

        PairError = null;
        Busy = true;
        try
        {
            if (_env.Pretend)
            {
                // In pretend mode no pairing is made, yet the setup below still runs.
                return;
            }

            var me = ThisComputer.Current;
            if (me is null)
            {
                PairError = L.Instance.Get("This computer could not name itself. Restart DraraRix and try again.");
                return;
            }

            // The pairing request goes to the chosen main computer, so the base address is
            // switched before the call.
            _api.Http.BaseAddress = new Uri(Chosen.Server);
            var paired = await _api.PairCounterAsync(code, me);
            // The notice stays in place and is shown at sign-in once the counter setup has
            // finished.
            _pairedNotice = L.Error(paired.Message, paired.Template, null);
        }
        catch (ApiException exc)
        {
            PairError = ApiErrorText.Text(exc);
            // A refused pairing stops here; the setup below runs only after a successful pairing.
            return;
        }
        finally
        {
            Busy = false;
        }

        // Called after finally so Busy is false again; SetUpAsync returns at once while Busy is
        // set.
        await SetUpAsync();
    }

    /// <summary>Sets this computer up as a counter without pairing; the owner’s first sign-in adds it to the school’s licence.</summary>
    [RelayCommand]
    private Task SkipPairingAsync()
    {
        _pairedNotice = L.Instance.Get("Sign in as the owner (or anyone who may change settings) once: that adds this computer to the school’s licence.");
        return SetUpAsync();
    }
}
