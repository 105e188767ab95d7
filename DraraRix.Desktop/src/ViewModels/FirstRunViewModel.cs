using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// The start-up window. It talks a school through signing up, lists the schools and branches
/// of an owner who signs in, and sets this computer up as the owner computer or as the main
/// computer of a branch.
/// </summary>
public sealed partial class FirstRunViewModel : ObservableObject
{
  private readonly DraraRixApi _api;
  private readonly LocalStore _store;
  private readonly Lazy<ShellViewModel> _shell;
  private readonly CloudSetup _cloud;

  [ObservableProperty] private string _mode;
  [ObservableProperty] private string? _error;
  [ObservableProperty] private bool _busy;
  [ObservableProperty] private string _schoolName;
  [ObservableProperty] private string _campusName;
  [ObservableProperty] private string _city;
  [ObservableProperty] private string _preset;
  [ObservableProperty] private string _monthlyTuition;
  [ObservableProperty] private string _ownerName;
  [ObservableProperty] private string _email;
  [ObservableProperty] private string _phone;
  [ObservableProperty] private string _login;
  [ObservableProperty] private string _personName;
  [ObservableProperty] private BranchOption? _moveCandidate;
  [ObservableProperty] private string _workingTitle;
  [ObservableProperty] private string _workingText;

  private string? _ticket;
  private string? _password;
  private DispatcherTimer? _poll;

  [ObservableProperty] private SignUpChoices? _choices;
  [ObservableProperty] private string _edition;
  [ObservableProperty] private string _plan;
  [ObservableProperty] private string _period;
  [ObservableProperty] private PendingSignUp? _pending;
  [ObservableProperty] private string _code;
  [ObservableProperty] private string _cloudUrl;
  [ObservableProperty] private string _key;

  public FirstRunViewModel(DraraRixApi api, LocalStore store, Lazy<ShellViewModel> shell, CloudSetup cloud)
  {
    _api = api;
    _store = store;
    _shell = shell;
    _cloud = cloud;
    _mode = "choice";
    _schoolName = "";
    _campusName = "Main Campus";
    _city = "";
    _preset = "school_1_10";
    _monthlyTuition = "2500";
    _ownerName = "";
    _email = "";
    _phone = "";
    _login = _store.LoadSettings().LastUser ?? "";
    _personName = "";
    Schools = new();
    _workingTitle = "";
    _workingText = "";
    _edition = "cloud";
    _plan = "";
    _period = "";
    _code = "";
    _cloudUrl = _cloud.Cloud.ToString().TrimEnd('/');
    _key = "";
  }

  /// <summary>The completed branches; every branch that is still waiting.</summary>
  public ObservableCollection<SchoolOption> Schools { get; }

  /// <summary>Where this computer is being served from; shown so a person sees where they are going.</summary>
  public string Host => _api.Http.BaseAddress?.Authority ?? "";

  /// <summary>
  /// This is derived from Schools, so whatever changes Schools must raise its change; ShowSchools
  /// does.
  /// </summary>
  public bool AnyWaiting => Schools.Any(s => s.School.Status == "waiting");

  /// <summary>The plans of the chosen edition.</summary>
  public IReadOnlyList<SignUpPlan> Plans => Choices?.Editions.FirstOrDefault(e => e.Edition == Edition)?.Plans ?? Array.Empty<SignUpPlan>();

  /// <summary>The billing periods the chosen edition offers.</summary>
  public IReadOnlyList<PeriodOption> Periods => (Choices?.Editions.FirstOrDefault(e => e.Edition == Edition)?.Periods ?? Array.Empty<string>())
      .Select(p => new PeriodOption(p, L.Instance.Get(p switch { "monthly" => "Monthly", "yearly" => "Yearly", "lifetime" => "Once, for life", _ => p })))
      .ToList();

  /// <summary>The edition the school chose, for the caption under the choice.</summary>
  public SignUpEdition? EditionInfo => Choices?.Editions.FirstOrDefault(e => e.Edition == Edition);

  /// <summary>
  /// The screen cannot be switched while work is running, so a form is never left in the middle of
  /// a request.
  /// </summary>
  [RelayCommand] private void Show(string mode) { if (!Busy) Mode = mode; }

  partial void OnModeChanged(string value)
  {
    Error = null;
    // Leaving the branch list in any way, including into "working", ends the polling, so no
    // refresh replaces the list behind a setup.
    if (value != "branch") StopPolling();
    if (value == "signup" && Choices is null) _ = LoadChoicesAsync();
  }

  [RelayCommand]
  private void Language(string locale)
  {
    DraraRix.Desktop.Support.L.Instance.Use(locale);
  }

  /// <summary>Leaves here so another deployment's address can be offered.</summary>
  [RelayCommand] private void ChangeHost() { if (!Busy) _shell.Value.ShowConnect(); }

  /// <summary>
  /// The owner names the sign-in and the password they set when the school was created. The
  /// cloud then lists the person's schools and their branches in one request.
  ///
  /// The password is kept in memory only until a branch is set up, and is never written down.
  /// </summary>
  public async Task SignInAsync(string password)
  {
    if (Busy) return;
    await RunAsync(async () =>
    {
      var signedIn = await _cloud.SignInAsync(Login.Trim(), password);
      // The password is kept only after the cloud accepted it. A refused sign-in leaves nothing in
      // memory.
      _password = password;
      Accept(signedIn);
    });
  }

  /// <summary>Takes over a sign-in that succeeded, here or on another computer.</summary>
  internal void Accept(SetupSignedIn signedIn)
  {
    _ticket = signedIn.Ticket;
    PersonName = signedIn.Person.Name;
    ShowSchools(signedIn.Schools);
    Mode = "branch";
    if (AnyWaiting) StartPolling();
  }

  private void ShowSchools(IEnumerable<SetupSchool> schools)
  {
    Schools.Clear();
    // Each branch carries its school, so a setup later needs only the branch option to know both
    // ids.
    foreach (var s in schools) Schools.Add(new SchoolOption(s, s.Branches.Select(b => new BranchOption(s, b)).ToList()));
    OnPropertyChanged(nameof(AnyWaiting));
  }

  /// <summary>
  /// Asks again. Run often enough to show a school the instant its admission is granted, but
  /// not so often that the cloud is asked continuously; half a minute is right.
  /// </summary>
  [RelayCommand]
  private async Task RefreshAsync()
  {
    // Without a ticket there is nothing to ask with. While busy, a refresh would change Schools in
    // the middle of a setup.
    if (_ticket is null || Busy) return;
    try
    {
      ShowSchools(await _cloud.SchoolsAsync(_ticket));
      if (!AnyWaiting) StopPolling();
    }
    catch (ApiException ex) when (ex.Code == "ticket_expired" && _password is not null)
    {
      // When the password is still in memory, signing in again quietly renews the list.
      try { Accept(await _cloud.SignInAsync(Login.Trim(), _password)); }
      catch (ApiException again) { Error = ApiErrorText.Text(again); }
    }
    catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
  }

  private void StartPolling()
  {
    // Only one timer ever runs. A second Accept while polling would otherwise add a second
    // thirty-second refresh.
    if (_poll is not null) return;
    _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
    _poll.Tick += async (_, _) => await RefreshAsync();
    _poll.Start();
  }

  private void StopPolling()
  {
    _poll?.Stop();
    _poll = null;
  }

  [RelayCommand]
  private Task SetUpAsync(BranchOption? branch)
      => branch is null ? Task.CompletedTask : SetUpBranchAsync(branch, replace: false);

  /// <summary>
  /// Sets this computer up as the owner computer of the school, downloading every branch.
  /// </summary>
  [RelayCommand]
  private async Task SetUpOwnerAsync(SchoolOption? school)
  {
    if (school is null || Busy || _ticket is null) return;
    Busy = true;
    Error = null;
    // Polling stops before the download starts. Busy also makes any tick that still fires return
    // at once.
    StopPolling();
    try
    {
      Mode = "working";
      WorkingTitle = L.T("Setting up the owner computer of :school", ("school", school.School.Name));
      WorkingText = L.Instance.Get("Downloading every branch to this computer. A large school can take a few minutes; keep this window open.");
      var key = await _cloud.OwnerKeyAsync(_ticket, school.School.Id, Environment.MachineName);
      // The owner key is used once, at once, and is never stored here.
      var joined = await _api.JoinAsOwnerComputerAsync(_cloud.Cloud.ToString().TrimEnd('/'), key.Key);
      await SignInHereAsync(L.Error(joined.Message, joined.Template, joined.Args));
    }
    catch (ApiException ex) { Mode = "branch"; Error = ApiErrorText.Text(ex); }
    finally { Busy = false; }
  }

  [RelayCommand] private Task MoveHereAsync() => MoveCandidate is { } branch ? SetUpBranchAsync(branch, replace: true) : Task.CompletedTask;

  [RelayCommand]
  private void CancelMove() => MoveCandidate = null;

  private async Task SetUpBranchAsync(BranchOption branch, bool replace)
  {
    if (Busy || _ticket is null) return;
    Busy = true;
    Error = null;
    // A pending move offer is dropped at the start, so the offer shown afterwards only comes from
    // this attempt's "host_exists".
    MoveCandidate = null;
    StopPolling();
    try
    {
      Mode = "working";
      WorkingTitle = L.T("Setting up the main computer of :branch", ("branch", branch.Branch.Name));
      WorkingText = L.Instance.Get("Downloading the school to this computer. A large school can take a few minutes; keep this window open.");
      var key = await _cloud.BranchKeyAsync(_ticket, branch.School.Id, branch.Branch.Id, Environment.MachineName, replace);
      var joined = await _api.JoinFromCloudAsync(_cloud.Cloud.ToString().TrimEnd('/'), key.Key);
      await SignInHereAsync(L.Error(joined.Message, joined.Template, joined.Args));
    }
    catch (ApiException ex) when (ex.Code == "host_exists")
    {
      // Another computer already serves this branch; it is offered to move here instead.
      Mode = "branch";
      // The offer keeps the branch so that MoveHere repeats the same setup with replace set to
      // true.
      MoveCandidate = branch;
    }
    catch (ApiException ex) { Mode = "branch"; Error = ApiErrorText.Text(ex); }
    finally { Busy = false; }
  }

  /// <summary>
  /// Turns the download into a sign-in on this computer.
  /// </summary>
  private async Task SignInHereAsync(string notice)
  {
    // The password and ticket are taken and cleared first, so neither outlives a setup, even when
    // the sign-in below fails. Without a password, as after a sign-in accepted from elsewhere, the
    // person signs in by hand.
    var password = _password;
    _password = null;
    _ticket = null;
    if (password is null)
    {
      _shell.Value.ShowSignIn(notice);
      return;
    }
    try
    {
      var issued = await _api.SignInAsync(Login.Trim(), password, Environment.MachineName);
      _api.Http.Token = issued.Token;
      // A person who chose Urdu here keeps it after signing in.
      if (L.Instance.IsUrdu) await _api.SetLocaleAsync("ur");
      _store.SaveSession(new LocalStore.Session(_api.Http.BaseAddress!.ToString(), issued.Token));
      _store.SaveSettings(_store.LoadSettings() with { LastUser = Login.Trim() });
      await _shell.Value.SignedInAsync();
    }
    catch (ApiException)
    {
      // The school is downloaded and sound; only the sign-in on top of it is wanted.
      _shell.Value.ShowSignIn(notice);
    }
  }

  // ---------------------------------------------------------------- signing up ----

  private async Task LoadChoicesAsync()
  {
    try { Choices = await _cloud.ChoicesAsync(); }
    catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
  }

  /// <summary>
  /// Choices may arrive after the edition was set, so the plan, period and lists are worked out
  /// again once they load.
  /// </summary>
  partial void OnChoicesChanged(SignUpChoices? value) => OnEditionChanged(Edition);

  partial void OnEditionChanged(string value)
  {
    var info = EditionInfo;
    // If the edition names no default plan, its first plan is chosen. With no choices loaded, or
    // an unknown edition, it is "".
    Plan = info?.DefaultPlan ?? info?.Plans.FirstOrDefault()?.Code ?? "";
    Period = info?.DefaultPeriod ?? info?.Periods.FirstOrDefault() ?? "";
    OnPropertyChanged(nameof(Plans));
    OnPropertyChanged(nameof(Periods));
    OnPropertyChanged(nameof(EditionInfo));
  }

  /// <summary>The choices did not load when the sign-up form opened; asked for again.</summary>
  [RelayCommand]
  private Task RetryChoicesAsync() => LoadChoicesAsync();

  /// <summary>
  /// Starts a sign-up. The cloud sends a message to the email given and holds everything
  /// here until that message is answered with the code in it.
  /// </summary>
  public async Task SignUpAsync(string password, string confirmation)
  {
    if (Busy) return;
    // The two passwords are compared here, before any request, so a mismatch never reaches the
    // cloud.
    if (password != confirmation)
    {
      Error = L.Instance.Get("The two passwords are not the same.");
      return;
    }
    await RunAsync(async () =>
    {
      var pending = await _cloud.SignUpAsync(new NewCloudSchool(
          SchoolName, CampusName, City, Preset, MonthlyTuition, OwnerName, Email, Phone, password,
          Edition, Plan, Period));
      Pending = pending;
      _password = password;
      // Login becomes the email, so the sign-in that follows a verified setup uses the address the
      // school was signed up with.
      Login = Email.Trim();
      // A code left over from an earlier sign-up is cleared before the verify form opens.
      Code = "";
      Mode = "verify";
    });
  }

  [RelayCommand]
  private Task VerifyAsync() => Pending is null ? Task.CompletedTask : RunAsync(async () =>
  {
    var signedIn = await _cloud.VerifyAsync(Pending!.Id, Code.Trim());
    Accept(signedIn);
  });

  [RelayCommand]
  private Task ResendAsync() => Pending is null ? Task.CompletedTask : RunAsync(async () =>
  {
    var pending = await _cloud.ResendAsync(Pending!.Id);
    // A resend may return a new pending record, so the one held here is replaced and verify uses
    // its id.
    Pending = pending;
  });

  public async Task CreateAsync(string password, string confirmation)
  {
    if (Busy) return;
    await RunAsync(async () =>
    {
      var req = new NewSchool(
          SchoolName, CampusName, City, Preset, MonthlyTuition,
          OwnerName, Email, Phone, password, confirmation);
      var issued = await _api.SetUpSchoolAsync(req, Environment.MachineName);
      _api.Http.Token = issued.Token;
      if (L.Instance.IsUrdu) await _api.SetLocaleAsync("ur");
      _store.SaveSession(new LocalStore.Session(_api.Http.BaseAddress!.ToString(), issued.Token));
      // An owner without an email is remembered by phone, trimmed, as the last user.
      _store.SaveSettings(_store.LoadSettings() with { LastUser = string.IsNullOrWhiteSpace(Email) ? Phone.Trim() : Email.Trim() });
      await _shell.Value.SignedInAsync();
      // A newly created school goes straight to the setup page after the shell signs in.
      await _shell.Value.OpenAsync("setup");
    });
  }

  [RelayCommand]
  private Task JoinAsync() => RunAsync(async () =>
  {
    var joined = await _api.JoinFromCloudAsync(CloudUrl, Key);
    // Joining with a key signs no one in, so the person is sent to the sign-in form with the join
    // message.
    _shell.Value.ShowSignIn(L.Error(joined.Message, joined.Template, joined.Args));
  });

  private async Task RunAsync(Func<Task> work)
  {
    // Every API call goes through here. A second call while one runs is ignored, an ApiException
    // becomes the shown error, and Busy is always cleared.
    if (Busy) return;
    Busy = true;
    Error = null;
    try { await work(); }
    catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    finally { Busy = false; }
  }
}
