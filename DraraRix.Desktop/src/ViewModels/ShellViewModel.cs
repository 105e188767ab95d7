/*
 * Holds the desk's top-level state: the page on screen, a navigation rail built from a fixed list
 * of screens, the signed-in account's permissions and menu layout, and the licence, update and
 * printer hints. StartAsync reads the local settings, the stored session and the computer role,
 * then opens the role, connect, first-run or sign-in page. SignedInAsync loads the account,
 * resolves its menu layout through MenuPlan, builds the rail and opens a landing page. BuildNav
 * fills _menuItems and Nav, and FilterMenu only lists NavItems from _menuItems, so the filter
 * finds nothing until BuildNav has run. Layout edits reach the server after a 500 ms pause, and
 * each page change moves the top bar's change forwarding to the new page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Desktop.Services;
using DraraRix.Update;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services.Printing;
using DraraRix.Desktop.Support;
using DraraRix.Update.Roles;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// Application frame: navigation rail, top bar and the current page. Nav
/// entries that need a permission are hidden when the user lacks it.
public sealed partial class ShellViewModel(IServiceProvider services, DraraRixApi api, LocalStore store) : ObservableObject
{
    private readonly IServiceProvider _services = services;
    private readonly DraraRixApi _api = api;
    private readonly LocalStore _store = store;
    // Every screen the desk offers, by group. Permission is what a user needs
    // to see it.
    private static readonly (string Group, (string Key, string Label, string Icon, string? Permission, string? Kbd, Type Page)[] Items)[] Menu =
    [
        ("Today", [
            ("home", "Home", "house", null, null, typeof(HomeViewModel)),
            ("today", "Teacher — my day", "calendar-check", "attendance.mark", null, typeof(TeacherDayViewModel)),
            ("attendance-today", "Attendance today", "user-check", "reports.attendance", null, typeof(AttendanceTodayViewModel)),
        ]),
        ("Fees", [
            ("counter", "Fee counter", "money", "fees.collect", "F2", typeof(CounterViewModel)),
            ("drawer", "Cash drawer", "vault", "fees.collect", null, typeof(DrawerViewModel)),
            ("monthly", "Monthly fees & challans", "calendar-dots", "fees.view", null, typeof(MonthlyFeesViewModel)),
            ("concessions", "Concessions", "seal-percent", "fees.view", null, typeof(ConcessionsViewModel)),
            ("charges", "Extra charges & fines", "plus-minus", "fees.view", null, typeof(ChargesViewModel)),
            ("online", "Online payments", "credit-card", "fees.view", null, typeof(OnlinePaymentsViewModel)),
            ("bank", "Bank statements", "bank", "challans.confirm", null, typeof(BankStatementsViewModel)),
        ]),
        ("Students", [
            ("students", "All students", "student", "students.view", null, typeof(StudentsViewModel)),
            ("admissions", "Admissions", "user-plus", "students.view", null, typeof(AdmissionsViewModel)),
            ("inquiries", "Admission inquiries", "funnel", "inquiries.manage", null, typeof(InquiriesViewModel)),
            ("id-cards", "ID cards", "identification-card", "students.view", null, typeof(IdCardsViewModel)),
            ("certificates", "Certificates", "certificate", "students.view", null, typeof(CertificatesViewModel)),
            ("board", "Board registration", "identification-card", "students.edit", null, typeof(BoardRegistrationViewModel)),
            ("import", "Import students", "file-arrow-up", "students.admit", null, typeof(ImportViewModel)),
        ]),
        ("Attendance & academics", [
            ("corrections", "Attendance corrections", "pencil-simple-line", "attendance.mark", null, typeof(AttendanceCorrectionsViewModel)),
            ("leave", "Leave requests", "airplane-takeoff", "attendance.mark", null, typeof(LeaveRequestsViewModel)),
            ("timetable", "Timetable", "calendar-dots", "timetable.view", null, typeof(TimetableViewModel)),
            ("substitutions", "Substitutions", "swap", "timetable.edit", null, typeof(SubstitutionsViewModel)),
            ("diary", "Class diary", "notebook", "diary.post", null, typeof(DiaryViewModel)),
        ]),
        ("Exams & results", [
            ("exams", "Exams & marks", "exam", "marks.enter", null, typeof(ExamsViewModel)),
            ("promotion", "Promotion & new session", "arrow-fat-lines-up", "settings.manage", null, typeof(PromotionViewModel)),
        ]),
        ("Staff", [
            ("staff", "Staff directory", "identification-badge", "staff.view", null, typeof(StaffViewModel)),
            ("staff-attendance", "Staff attendance", "clock-user", "staff.attendance", null, typeof(StaffAttendanceViewModel)),
            ("staff-leave", "Staff leave", "airplane", "staff.attendance", null, typeof(StaffLeaveViewModel)),
            ("payroll", "Payroll", "money-wavy", "payroll.run", null, typeof(PayrollViewModel)),
            ("taxfund", "Tax & provident fund", "receipt-x", "payroll.run", null, typeof(TaxFundViewModel)),
        ]),
        ("Accounts", [
            ("accounts", "Income & expenses", "scales", "accounts.view", null, typeof(AccountsViewModel)),
            ("accounts-book", "Cash & bank book", "book-open", "accounts.view", null, typeof(AccountsBookViewModel)),
            ("accounts-statement", "Income & expenditure", "chart-pie-slice", "accounts.view", null, typeof(AccountsStatementViewModel)),
            ("budget", "Budget", "target", "accounts.view", null, typeof(BudgetViewModel)),
            ("assets", "Fixed assets", "armchair", "accounts.view", null, typeof(FixedAssetsViewModel)),
        ]),
        ("Messages & notices", [
            ("messages", "SMS & WhatsApp", "chat-circle-text", "messages.send", null, typeof(MessagesViewModel)),
            ("notices", "Notices to parents", "megaphone-simple", "notices.publish", null, typeof(NoticesViewModel)),
        ]),
        ("Campus services", [
            ("transport", "Transport", "van", "transport.manage", null, typeof(TransportViewModel)),
            ("library", "Library", "books", "library.manage", null, typeof(LibraryViewModel)),
            ("store", "School store", "storefront", "store.manage", null, typeof(StoreViewModel)),
            ("hostel", "Hostel", "bed", "hostel.manage", null, typeof(HostelViewModel)),
        ]),
        ("Reports", [
            ("reports", "Report Center", "chart-bar", "reports.finance|reports.academic|reports.attendance", null, typeof(ReportCenterViewModel)),
            ("metrics", "Metric definitions", "book-open-text", "reports.finance", null, typeof(MetricsViewModel)),
        ]),
        ("Settings", [
            ("setup", "Setup checklist", "list-checks", "settings.manage", null, typeof(SetupChecklistViewModel)),
            ("modules", "Modules", "puzzle-piece", "modules.manage", null, typeof(ModulesViewModel)),
            ("settings", "All settings", "gear-six", "settings.manage|roles.manage|messages.manage", null, typeof(AllSettingsViewModel)),
            ("users", "Users & roles", "users-four", "roles.manage", null, typeof(UsersRolesViewModel)),
            ("classes", "Classes & sections", "chalkboard", "settings.manage", null, typeof(ClassesSettingsViewModel)),
            ("fees-settings", "Fees & banks", "coins", "settings.manage", null, typeof(FeesBanksViewModel)),
            ("attendance-settings", "Attendance & apps", "user-check", "settings.manage", null, typeof(AttendanceSettingsViewModel)),
            ("notifications", "Notifications", "bell-ringing", "messages.manage", null, typeof(NotificationSettingsViewModel)),
            ("online-settings", "Online fee payment", "plugs-connected", "settings.manage", null, typeof(OnlinePaymentSettingsViewModel)),
            ("biometric", "Biometric machines", "fingerprint", "staff.attendance", null, typeof(BiometricSettingsViewModel)),
            ("documents", "Documents & branding", "paint-brush-household", "settings.manage", null, typeof(DocumentsBrandingViewModel)),
            ("printers", "Printers", "printer", null, null, typeof(PrintersViewModel)),
            ("sync", "Sync status", "arrows-clockwise", "sync.manage", null, typeof(SyncStatusViewModel)),
            ("backups", "Backups", "database", "settings.manage", null, typeof(BackupsViewModel)),
            ("this-computer", "This computer", "desktop-tower", "settings.manage", null, typeof(ThisComputerViewModel)),
            ("licence", "Licence", "key", "settings.manage", null, typeof(LicenceViewModel)),
            ("updates", "Software update", "arrow-circle-up", null, null, typeof(UpdateViewModel)),
            ("subscription", "Subscription", "crown-simple", "settings.manage", null, typeof(SubscriptionViewModel)),
            ("support", "Help & support", "lifebuoy", null, null, typeof(SupportViewModel)),
            ("help", "Help & guide", "question", null, null, typeof(HelpViewModel)),
        ]),
    ];
    // The ids the catalogue lists these screens under.
    private static readonly Dictionary<string, string> MenuIds = new()
    {
        ["home"] = "app.home",
        ["today"] = "app.today",
        ["attendance-today"] = "app.attendance.today",
        ["counter"] = "app.counter",
        ["drawer"] = "app.cashier",
        ["monthly"] = "app.fees.monthly",
        ["concessions"] = "app.fees.concessions",
        ["charges"] = "app.fees.charges",
        ["online"] = "app.fees.online",
        ["bank"] = "app.bank",
        ["students"] = "app.students",
        ["admissions"] = "app.admissions",
        ["inquiries"] = "app.inquiries",
        ["id-cards"] = "app.cards",
        ["certificates"] = "app.certificates",
        ["board"] = "app.students.board",
        ["import"] = "app.imports",
        ["corrections"] = "app.attendance.corrections",
        ["leave"] = "app.attendance.leave",
        ["timetable"] = "app.timetable",
        ["substitutions"] = "app.substitutions",
        ["diary"] = "app.diary",
        ["exams"] = "app.exams",
        ["promotion"] = "app.promotion",
        ["staff"] = "app.staff",
        ["staff-attendance"] = "app.staff.attendance",
        ["staff-leave"] = "app.staff.leave",
        ["payroll"] = "app.payroll",
        ["taxfund"] = "app.payroll.taxfund",
        ["accounts"] = "app.accounts",
        ["accounts-book"] = "app.accounts.book",
        ["accounts-statement"] = "app.accounts.statement",
        ["budget"] = "app.accounts.budget",
        ["assets"] = "app.accounts.assets",
        ["messages"] = "app.messages",
        ["notices"] = "app.notices",
        ["transport"] = "app.transport",
        ["library"] = "app.library",
        ["store"] = "app.store",
        ["hostel"] = "app.hostel",
        ["reports"] = "app.reports",
        ["metrics"] = "app.reports.metrics",
        ["setup"] = "app.setup",
        ["settings"] = "app.settings",
        ["users"] = "app.settings.users",
        ["classes"] = "app.settings.classes",
        ["fees-settings"] = "app.settings.fees",
        ["notifications"] = "app.settings.notifications",
        ["attendance-settings"] = "app.settings.attendance",
        ["online-settings"] = "app.settings.online",
        ["biometric"] = "app.settings.biometric",
        ["modules"] = "app.settings.modules",
        ["documents"] = "app.settings.documents",
        ["sync"] = "app.sync",
        ["subscription"] = "app.subscription",
        ["support"] = "app.support",
        ["help"] = "app.help",
    };

    /// Everything this desk can show, in menu order. A screen without an id of
    /// its own is listed as "desktop." and its key.
    public static IReadOnlyList<MenuEntry> Catalogue { get; } =
    [
        .. Menu.SelectMany(m => m.Items.Select(l => new MenuEntry(
            MenuIds.GetValueOrDefault(l.Key) ?? "desktop." + l.Key, l.Key, l.Label, l.Icon, l.Permission, l.Kbd,
            MenuPlan.Groups.FirstOrDefault(g => g.Label == m.Group).Key ?? "settings", l.Page))),
    ];
    /// <summary>
    /// Sections the rail draws. BuildNav clears and refills it, and SignOut and ShowRole empty it
    /// so that no screen of the previous account stays listed.
    /// </summary>
    public ObservableCollection<NavSection> Nav { get; } = [];
    /// Every entry built for the rail.
    public IEnumerable<NavItem> MenuItems => _menuItems.Values;
    /// Which persona the menu was resolved for (owner, cashier, teacher, ...).
    public string Persona { get; private set; } = "staff";
    /// <summary>
    /// Any persona other than the four named ones gets the "Staff" label. The text goes through
    /// L.Instance.Get, and StartAsync re-raises this property when the language changes.
    /// </summary>
    public string PersonaText => L.Instance.Get(Persona switch
    {
        "owner" => "Owner",
        "cashier" => "Cashier",
        "teacher" => "Teacher",
        "accountant" => "Accountant",
        _ => "Staff",
    });
    /// The menu layout of the signed-in account.
    public MenuLayout MenuState { get; private set; } = new();

    /// <summary>
    /// Setting Page runs OnPageChanging and OnPageChanged at the end of the class. These move the
    /// PropertyChanged subscription, close the drawer, refresh the top bar and mark the active rail
    /// entry.
    /// </summary>
    [ObservableProperty] private object? _page;
    /// <summary>
    /// Set back to null on every page change and by CloseDrawer.
    /// </summary>
    [ObservableProperty] private object? _drawer;
    /// <summary>
    /// Filled from the account by SignedInAsync.
    /// </summary>
    [ObservableProperty] private string _school = "";
    /// <summary>
    /// Cleared on sign-out. Each change re-raises Initials through OnUserChanged.
    /// </summary>
    [ObservableProperty] private string _user = "";
    /// <summary>
    /// An empty string when the account has no campus. Each change re-raises CampusPill.
    /// </summary>
    [ObservableProperty] private string _campus = "";
    /// <summary>
    /// Only ever "en" or "ur": SignedInAsync maps any other account locale to "en", and
    /// ToggleLanguage switches between the two.
    /// </summary>
    [ObservableProperty] private string _locale = "en";
    /// <summary>
    /// Becomes true at the end of a successful SignedInAsync. It gates saving the menu, licence
    /// checks, error reports and the help screen.
    /// </summary>
    [ObservableProperty] private bool _connected;
    /// <summary>
    /// Copied from the HTTP client at sign-in. On the cloud the licence check and the
    /// owner-computer lookup are skipped.
    /// </summary>
    [ObservableProperty] private bool _isCloud;
    [ObservableProperty] private bool _isOwnerComputer;
    /// <summary>
    /// Result of the last CheckForUpdateAsync. A failed check leaves the earlier value in place.
    /// </summary>
    [ObservableProperty] private AppUpdate? _update;
    /// <summary>
    /// Set through TakeLicence and cleared on sign-out or on a role change. Each change re-raises
    /// the banner text and its red flag.
    /// </summary>
    [ObservableProperty] private LicenceBannerInfo? _licenceBanner;
    /// <summary>
    /// Set once at sign-in from PrinterHint.TakeOnce. It is turned off by opening Printers, by
    /// dismissing it, or by signing out.
    /// </summary>
    [ObservableProperty] private bool _printerHint;

    /// <summary>
    /// Each change reruns FilterMenu through OnMenuFilterChanged. Surrounding spaces are ignored
    /// there.
    /// </summary>
    [ObservableProperty] private string _menuFilter = "";
    /// The rail can be icons only — more screens on a small window.
    [ObservableProperty] private bool _menuCompact;
    /// "", "saving", "saved", "failed" or "reset" — what the editor shows of its
    /// own save.
    [ObservableProperty] private string _menuSaveState = "";
    /// <summary>
    /// Source of the pending delayed save. A new request or a direct save cancels the one before
    /// it.
    /// </summary>
    private CancellationTokenSource? _menuSave;
    /// Every entry built for the rail, by id.
    private readonly Dictionary<string, NavItem> _menuItems = new(StringComparer.Ordinal);

    /// Screens of the modules switched off for this campus; none of them
    /// reaches the rail or the filter.
    private HashSet<string> _modulesOff = new(StringComparer.Ordinal);

    /// The catalogue with the modules switched off for this campus left out.
    public IReadOnlyList<MenuEntry> ShownCatalogue => _modulesOff.Count == 0
        ? Catalogue : Catalogue.Where(e => !_modulesOff.Contains(e.Id)).ToList();

    /// Asks the server for the hidden screens again and rebuilds the menu
    /// over them.
    public async Task RefreshModulesAsync()
    {
        // Only the hidden screens are taken from this answer. Permissions and the menu layout stay
        // as they were loaded at sign-in.
        var me = await _api.MeAsync();
        // A null list counts as nothing hidden. The set is replaced rather than added to, so
        // modules switched back on show up again after BuildNav.
        _modulesOff = new HashSet<string>(me.HiddenScreens ?? [], StringComparer.Ordinal);
        BuildNav();
    }

    /// The licence banner in the current language.
    public string LicenceBannerText
    {
        get
        {
            // With no banner the text is empty. Otherwise the message, template and arguments are
            // handed to L.Error for the current language.
            var b = LicenceBanner;
            return b == null ? "" : L.Error(b.Message, b.Template, b.Args);
        }
    }

    /// Whether the licence banner is at its red level.
    public bool LicenceBannerRed => LicenceBanner?.Level == "red";

    /// <summary>
    /// False until sign-in fills Permissions. SignedInAsync raises a change for it after the rail
    /// is built.
    /// </summary>
    public bool CanOpenLicence => Permissions.Contains("settings.manage");

    /// <summary>
    /// Only the banner is kept here. The rest of the status goes back to whoever called
    /// RefreshLicenceAsync.
    /// </summary>
    public void TakeLicence(LicenceStatus status) => LicenceBanner = status.Banner;

    /// Asks the server for the licence and takes its banner; null on the cloud
    /// or when the request fails.
    public async Task<LicenceStatus?> RefreshLicenceAsync()
    {
        // When not connected, or on the cloud, no request is made and the result is null. Every
        // exception also becomes null, so the background refresh started by GoAsync cannot fault.
        if (!Connected || IsCloud) return null;
        try { var status = await _api.LicenceAsync(); TakeLicence(status); return status; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Opens through OpenAsync. If no rail entry with the "licence" key was built, GoAsync receives
    /// null and nothing opens.
    /// </summary>
    [RelayCommand]
    private Task OpenLicenceAsync() => OpenAsync("licence");

    /// Opens the Printers screen and dismisses the first-run hint.
    [RelayCommand]
    private Task OpenPrintersAsync()
    {
        // The hint is cleared before navigating, so it goes away even when no Printers entry
        // exists to open.
        PrinterHint = false;
        return OpenAsync("printers");
    }

    /// Hides the first-run hint without opening Printers.
    [RelayCommand]
    private void DismissPrinterHint() => PrinterHint = false;

    /// <summary>
    /// Only flips the flag; nothing here stores the compact state.
    /// </summary>
    [RelayCommand]
    private void ToggleMenu() => MenuCompact = !MenuCompact;

    /// The entries matching the menu filter, every result flat.
    public ObservableCollection<NavItem> MenuResults { get; } = [];
    /// <summary>
    /// A filter made only of spaces counts as empty.
    /// </summary>
    public bool Filtering => MenuFilter.Trim().Length > 0;
    /// <summary>
    /// True only while filtering with no match, so an empty filter never shows the no-match text.
    /// </summary>
    public bool NoMenuResults => Filtering && MenuResults.Count == 0;
    /// <summary>
    /// The trimmed query fills the :q placeholder.
    /// </summary>
    public string NoMenuResultsText => L.T("No screen matches “:q”.", ("q", MenuFilter.Trim()));

    /// Matches the filter against each shown entry's label, its group and its
    /// shortcut, in both languages; favourites are left out so no entry is
    /// listed twice.
    private void FilterMenu()
    {
        // The results are rebuilt from scratch on every call, so they follow both filter edits and
        // rail rebuilds.
        MenuResults.Clear();
        var query = MenuFilter.Trim();
        if (query.Length > 0)
        {
            // An id listed in more than one group is tested only once, at the first group it
            // appears in.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Uses the same MenuPlan.Visible call as BuildNav, minus the favourites group, so the
            // results come from the same entries the rail holds.
            foreach (var shown in MenuPlan.Visible(ShownCatalogue, MenuState, Permissions, true).Where(g => g.Key != "favourites"))
            {
                foreach (var entry in shown.Items)
                {
                    // The group's label and its Urdu form are passed to the match along with the
                    // entry's own label and shortcut, so a query that fits the group's name can
                    // bring up entries in that group.
                    var groupLabel = MenuPlan.GroupLabel(shown.Key);
                    // Only ids that BuildNav placed in _menuItems can be listed. The results reuse
                    // those same NavItem objects, so their Active and Favourite flags show in the
                    // results too.
                    if (seen.Add(entry.Id) && _menuItems.TryGetValue(entry.Id, out var item)
                        && MenuPlan.Matches(query, [entry.Label, L.Instance.Urdu(entry.Label), groupLabel, L.Instance.Urdu(groupLabel), entry.Kbd]))
                        MenuResults.Add(item);
                }
            }
        }
        // These derived properties have no backing field, so their change is raised by hand after
        // each rebuild.
        OnPropertyChanged(nameof(Filtering));
        OnPropertyChanged(nameof(NoMenuResults));
        OnPropertyChanged(nameof(NoMenuResultsText));
    }

    /// Opens the first match and clears the filter.
    [RelayCommand]
    private async Task OpenFirstResultAsync()
    {
        // With no results nothing happens.
        var first = MenuResults.FirstOrDefault();
        if (first == null) return;
        // Clearing the filter reruns FilterMenu and empties MenuResults. The first result is
        // already held in a local, so navigation still works.
        MenuFilter = "";
        await GoAsync(first);
    }

    [RelayCommand]
    private void ClearMenuFilter() => MenuFilter = "";

    /// Rebuilds the rail from the shown catalogue and the menu layout; a group
    /// with nothing but hidden entries is left out.
    public void BuildNav()
    {
        // Key of the page now on screen, so the rebuilt entry for it stays marked active.
        var active = (Page as IPage)?.Key;
        var hidden = MenuState.Hidden.ToHashSet(StringComparer.Ordinal);
        var favourites = MenuState.Favourites.ToHashSet(StringComparer.Ordinal);
        // Maps each id to the group the saved layout puts it in. TryAdd keeps the first group when
        // an id is listed twice, and ids the layout does not place fall back to their catalogue
        // group.
        var groupOf = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var group in MenuState.Groups)
            foreach (var id in group.Items)
                groupOf.TryAdd(id, group.Key);
        // All NavItems are made anew. Their Hidden, Favourite and Active flags come from MenuState
        // and the current page, not from the old items.
        _menuItems.Clear();
        Nav.Clear();
        foreach (var shown in MenuPlan.Visible(ShownCatalogue, MenuState, Permissions, true))
        {
            var items = shown.Items.Select(e =>
            {
                // An id met again in a later group reuses its first NavItem. One object therefore
                // stands for the entry wherever it appears, and a flag set on it shows everywhere.
                if (_menuItems.TryGetValue(e.Id, out var existing)) return existing;
                return _menuItems[e.Id] = new NavItem(e.Key, e.Label, e.Icon, e.Permission, e.Kbd, e.Page, e.Id, groupOf.GetValueOrDefault(e.Id, e.Group))
                {
                    Hidden = hidden.Contains(e.Id),
                    Favourite = favourites.Contains(e.Id),
                    Active = e.Key == active,
                };
            }).ToList();
            // A group is added only if at least one entry is not hidden, yet its item list still
            // carries the hidden ones. The collapsed state is read per persona from MenuState.
            if (items.Any(i => !i.Hidden))
                Nav.Add(new NavSection(MenuPlan.GroupLabel(shown.Key), items, shown.Key, MenuPlan.IsCollapsed(MenuState, Persona, shown.Key)));
        }
        // The filter results are rebuilt, since they referred to the NavItems that were just
        // replaced.
        FilterMenu();
    }

    [RelayCommand]
    private void ToggleSection(NavSection? section)
    {
        if (section == null) return;
        // The section flips on screen either way. A save is scheduled only when
        // MenuPlan.SetCollapsed reports a change to the layout.
        section.Collapsed = !section.Collapsed;
        if (MenuPlan.SetCollapsed(MenuState, Persona, section.Key, section.Collapsed)) SaveMenuSoon();
    }

    /// Called by the editor after it changed the layout.
    public void MenuChanged()
    {
        // The rail is rebuilt at once; the server hears of the change after the pause.
        BuildNav();
        SaveMenuSoon();
    }

    /// Sends the layout to the server after a short pause; a change within
    /// the pause starts it over.
    public void SaveMenuSoon()
    {
        // Cancelling the previous token ends its pending delay, so only the last of several quick
        // changes is sent. For example, changes at 0 ms and 300 ms give a single save at about 800
        // ms.
        _menuSave?.Cancel();
        var cts = _menuSave = new CancellationTokenSource();
        // The state reads "saving" from the moment of the request, including the wait.
        MenuSaveState = "saving";
        // The task is not awaited. Cancellation is caught in SaveMenuLaterAsync, and send failures
        // are caught in SaveMenuNowAsync.
        _ = SaveMenuLaterAsync(cts.Token);
    }

    private async Task SaveMenuLaterAsync(CancellationToken ct)
    {
        // A cancelled Task.Delay throws TaskCanceledException, which quietly drops this attempt.
        try { await Task.Delay(500, ct); }
        catch (TaskCanceledException) { return; }
        await SaveMenuNowAsync();
    }

    public async Task<bool> SaveMenuNowAsync()
    {
        // When called directly, this cancels any pending delayed save so the layout is not sent a
        // second time.
        _menuSave?.Cancel();
        // Without a connection nothing is sent and the result is false.
        if (!Connected) return false;
        try
        {
            // Any exception marks the save as failed and returns false; nothing tries again.
            await _api.SaveMenuAsync(MenuState.Clone());
            MenuSaveState = "saved";
            return true;
        }
        catch (Exception)
        {
            MenuSaveState = "failed";
            return false;
        }
    }

    /// Goes back to the persona's default menu, here and on the server.
    public async Task ResetMenuAsync()
    {
        // The pending save is cancelled first, so an older layout cannot reach the server after
        // the reset.
        _menuSave?.Cancel();
        // With no saved layout, Resolve gives the persona's default. The rail is rebuilt before
        // the server answers, so it changes even if the reset call fails.
        MenuState = MenuPlan.Resolve(Catalogue, Persona, null);
        BuildNav();
        try
        {
            await _api.ResetMenuAsync();
            MenuSaveState = "reset";
        }
        catch (Exception)
        {
            MenuSaveState = "failed";
        }
    }

    private async Task<MenuLayout?> SavedMenuAsync()
    {
        // Any failure becomes null, which Resolve then receives as "no saved layout".
        try { return await _api.MenuAsync(); }
        catch (Exception) { return null; }
    }

    [RelayCommand]
    private async Task CustomiseMenuAsync()
    {
        // The editor is shown without going through GoAsync. No rail entry is marked active and no
        // licence refresh starts.
        MenuFilter = "";
        // Not through the rail: the menu editor is no entry of its own.
        var menu = _services.GetRequiredService<CustomiseMenuViewModel>();
        // History is cleared as GoAsync clears it, so Back does not lead to a page behind the
        // editor.
        _back.Clear();
        Page = menu;
        await menu.LoadAsync();
    }

    /// What the signed-in account may see.
    public IReadOnlyCollection<string> Permissions { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// The page's title is a text key looked up in the current language. A page that is not an
    /// IPage, or has no title, gives an empty string.
    /// </summary>
    public string Title => (Page as IPage)?.Title is string title ? L.Instance.Get(title) : "";
    public string Subtitle => (Page as IPage)?.Subtitle is string subtitle ? L.Instance.Get(subtitle) : "";
    /// <summary>
    /// Takes the first letter of at most the first two words, in upper case: "one two three" gives
    /// "OT". An empty name gives "".
    /// </summary>
    public string Initials => string.Concat(User.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
    /// <summary>
    /// The cloud wins over the owner-computer flag, and otherwise the campus name is filled into a
    /// host label.
    /// </summary>
    public string CampusPill => IsCloud
        ? L.Instance.Get("Cloud")
        : IsOwnerComputer
            ? L.T("Owner computer · :campus", ("campus", Campus))
            : L.T("Campus host · :campus", ("campus", Campus));

    /// This build's version, for the support and update screens.
    public static string AppVersion =>
        (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>
    /// Pages left through ShowAsync. GoAsync and the menu editor clear it; BackAsync pops from it.
    /// </summary>
    private readonly Stack<object> _back = new();

    /// <summary>
    /// Raised in RefreshTopBar, which runs on every page change.
    /// </summary>
    public bool CanGoBack => _back.Count > 0;

    /// The current page's title, subtitle and actions come from the page —
    /// the shell only forwards changes.
    public IReadOnlyList<PageAction> Actions => (Page as IPage)?.Actions ?? [];

    /// <summary>
    /// Subscribed only to the page on screen (see OnPageChanging). A page that changes its own
    /// title, subtitle or actions refreshes the top bar.
    /// </summary>
    private void PageTextChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "Title" or "Subtitle" or "Actions") RefreshTopBar();
    }

    /// <summary>
    /// Also covers CanGoBack, because the history stack changes with the page.
    /// </summary>
    private void RefreshTopBar()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(Actions));
        OnPropertyChanged(nameof(CanGoBack));
    }

    /// <summary>
    /// Unlike GoAsync, this keeps history: the current page is pushed so Back returns to it, and no
    /// licence refresh starts.
    /// </summary>
    public async Task ShowAsync(IPage page)
    {
        if (Page != null) _back.Push(Page);
        Page = page;
        await page.LoadAsync();
    }

    /// Closes the drawer.
    [RelayCommand]
    public void CloseDrawer() => Drawer = null;

    [RelayCommand]
    private async Task BackAsync()
    {
        // An empty history does nothing. A popped IPage is loaded again, so it shows current data
        // rather than what it held when it was left.
        if (_back.Count == 0) return;
        var previous = _back.Pop();
        Page = previous;
        if (previous is IPage p) await p.LoadAsync();
    }

    /// Whether the server address is plain http on this computer.
    internal static bool IsThisComputer(string server) =>
        Uri.TryCreate(server, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttp
        && (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Runs once per start. A role, a server address and a usable session each decide which page
    /// comes up.
    /// </summary>
    public async Task StartAsync()
    {
        // This handler re-raises every property whose text comes from L.Instance, so they redraw
        // when the language changes.
        L.Instance.PropertyChanged += (_, _) => { OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(Subtitle)); OnPropertyChanged(nameof(CampusPill)); OnPropertyChanged(nameof(LicenceBannerText)); OnPropertyChanged(nameof(PersonaText)); };
        var settings = _store.LoadSettings();
        var session = _store.LoadSession();
        var info = _services.GetRequiredService<RoleEnvironment>().Store.Read();
        // A computer with no role goes to the role screen, and nothing else starts.
        if (info.Role == ComputerRole.None)
        {
            ShowRole(info);
            return;
        }

        // A tablet or phone always works through this computer's own port.
        if (info.Role is ComputerRole.Tablet or ComputerRole.Phone && !IsThisComputer(settings.Server))
        {
            // A tablet or phone whose settings point anywhere else is rewritten to local port 8100
            // and saved. Its session is dropped because that session belonged to the other server.
            settings = settings with { Server = $"http://127.0.0.1:{8100}/" };
            _store.SaveSettings(settings);
            _store.ClearSession();
            session = null;
        }
        // No known server means the connect page.
        if (settings.Server == null) { ShowConnect(); return; }
        _api.Http.BaseAddress = new Uri(settings.Server);
        // A stored session is reused only for the same server address, so a token is never sent to
        // a different server.
        if (session != null && session.Server == settings.Server)
        {
            _api.Http.Token = session.Token;
            // "integrity.locked" shows sign-in with the lock message. Any other API error drops
            // the stored session and falls through to sign-in or setup. Exceptions of other types
            // reach the caller.
            try { await SignedInAsync(); return; }
            catch (ApiException e) when (e.Code == "integrity.locked") { ShowLocked(ApiErrorText.Text(e)); return; }
            catch (ApiException) { _store.ClearSession(); }
        }
        await ShowSignInOrSetupAsync();
    }

    public void ShowConnect() => Page = _services.GetRequiredService<ConnectViewModel>();

    /// Shows the role screen at the given step. A session still open is
    /// signed out first.
    public RoleViewModel ShowRole(ComputerRoleInfo info, string startAt = "choice", ComputerRole target = ComputerRole.None,
        bool retireHost = false, bool? holdsSchool = null, string? school = null)
    {
        // An open session is ended first: the stored session, the token, the rail, the user and
        // the banner are cleared, so the role screen never runs under a signed-in account.
        if (Connected) { _store.ClearSession(); _api.Http.Token = null; Connected = false; Nav.Clear(); _menuItems.Clear(); User = ""; LicenceBanner = null; }
        var role = _services.GetRequiredService<RoleViewModel>();
        role.Prepare(info);
        role.HoldsSchool = holdsSchool; role.School = school; role.RetireHost = retireHost;
        // ComputerRole.None keeps whatever target RoleViewModel.Prepare set.
        if (target != ComputerRole.None) role.Target = target;
        role.Mode = startAt;
        Page = role;
        return role;
    }

    public void ShowSignIn(string? notice = null)
    {
        // A new notice replaces any earlier one, including with null.
        var signIn = _services.GetRequiredService<SignInViewModel>();
        signIn.Notice = notice;
        Page = signIn;
    }
    public void ShowFirstRun() => Page = _services.GetRequiredService<FirstRunViewModel>();

    public async Task ShowSignInOrSetupAsync()
    {
        try
        {
            // A server that needs setup gets the first-run page, and a lock shows its message. Any
            // other API error still leads to plain sign-in.
            if ((await _api.HelloAsync()).NeedsSetup) { ShowFirstRun(); return; }
        }
        catch (ApiException e) when (e.Code == "integrity.locked") { ShowLocked(ApiErrorText.Text(e)); return; }
        catch (ApiException) { }
        ShowSignIn();
    }

    /// <summary>
    /// The order matters. Permissions must be set before Persona, and the persona before the
    /// layout, the rail and the landing page. The rail must exist before the landing entry is
    /// looked up.
    /// </summary>
    public async Task SignedInAsync()
    {
        var me = await _api.MeAsync();
        School = me.School.Name;
        User = me.User.Name;
        Campus = me.Campus?.Name ?? "";
        IsCloud = _api.Http.IsCloud;
        // The owner-computer flag is asked for only off the cloud. A failed request counts as not
        // the owner computer.
        try { IsOwnerComputer = !IsCloud && (await _api.HelloAsync()).OwnerComputer; }
        catch (ApiException) { IsOwnerComputer = false; }
        OnPropertyChanged(nameof(CampusPill));
        Permissions = me.Permissions.ToHashSet();
        _modulesOff = new HashSet<string>(me.HiddenScreens ?? [], StringComparer.Ordinal);
        // Only "ur" is kept; any other locale becomes "en" before the strings switch over.
        Locale = me.User.Locale == "ur" ? "ur" : "en";
        L.Instance.Use(Locale);
        Connected = true;
        Persona = MenuPlan.Persona(Permissions);
        OnPropertyChanged(nameof(PersonaText));
        MenuFilter = "";
        MenuSaveState = "";
        var catalogue = Catalogue;
        var persona = Persona;
        // A failed load gives null, and the persona's default layout is used instead.
        var saved = await SavedMenuAsync();
        MenuState = MenuPlan.Resolve(catalogue, persona, saved);
        BuildNav();
        OnPropertyChanged(nameof(CanOpenLicence));
        // Not awaited, so the update check runs alongside sign-in; its failures are swallowed
        // inside.
        CheckForUpdateAsync();
        PrinterHint = DraraRix.Desktop.Services.Printing.PrinterHint.TakeOnce(_store, _services.GetRequiredService<IPrinterService>());
        // A host whose licence isn't activated opens on the Licence screen
        // for whoever can manage settings.
        var licence = await RefreshLicenceAsync();
        // An unactivated host with a user who has settings.manage lands on Licence. Anyone else
        // gets the first rail entry that is not hidden, and when there is none no page opens.
        var landing = licence is { Activated: false, IsHost: true } && Permissions.Contains("settings.manage")
            ? _menuItems.Values.FirstOrDefault(i => i.Key == "licence")
            : Nav.SelectMany(s => s.Items).FirstOrDefault(i => !i.Hidden);
        if (landing != null) await GoAsync(landing);
    }

    [RelayCommand]
    public async Task GoAsync(NavItem? item)
    {
        // A null item, such as a key with no built entry, does nothing.
        if (item == null) return;
        // The page type comes from the rail entry and is resolved from the service container. The
        // cast assumes every Page type listed in Menu implements IPage.
        var page = (IPage)_services.GetRequiredService(item.Page);
        // A rail jump starts a fresh history, so Back only covers pages opened through ShowAsync
        // since then.
        _back.Clear();
        Page = page;
        await page.LoadAsync();
        // Any other page refreshes the licence banner in the background.
        if (page is not LicenceViewModel) _ = RefreshLicenceAsync();
    }

    /// <summary>
    /// Looks up by screen key, not by catalogue id, and takes the first match.
    /// </summary>
    public Task OpenAsync(string key) => GoAsync(_menuItems.Values.FirstOrDefault(i => i.Key == key));

    /// F2 opens the counter from anywhere.
    public Task OpenCounterAsync() => OpenAsync("counter");

    [RelayCommand]
    private void ToggleLanguage()
    {
        // Switches between the two languages only. The change is applied locally at once.
        Locale = Locale == "ur" ? "en" : "ur";
        L.Instance.Use(Locale);
        // The server is told without waiting, and a failure is not surfaced here.
        _ = _api.SetLocaleAsync(Locale);
    }

    [RelayCommand]
    public void SignOut()
    {
        // The pending menu save is cancelled along with the session, so no layout is sent after
        // sign-out.
        _store.ClearSession();
        _api.Http.Token = null;
        _menuSave?.Cancel();
        Connected = false;
        Nav.Clear();
        _menuItems.Clear();
        User = "";
        LicenceBanner = null;
        PrinterHint = false;
        ShowSignIn();
    }

    /// Asks the server for a newer desk build in the background; offline it
    /// just stays silent.
    public async Task CheckForUpdateAsync()
    {
        // Any failure, offline included, leaves Update unchanged.
        try { Update = await _api.CheckUpdateAsync(AppVersion); }
        catch (Exception) { }
    }

    /// Reports an unexpected failure to the server; fire-and-forget, a report
    /// that cannot be sent just drops away.
    public void ReportError(Exception error)
    {
        // With no connection, nothing is sent.
        if (!Connected) return;
        _ = Task.Run(async () =>
        {
            // Runs on the thread pool with the current page's key. A failure to send is swallowed
            // inside the task.
            try { await _api.ReportErrorAsync(error, AppVersion, (Page as IPage)?.Key); }
            catch (Exception) { }
        });
    }

    /// The guide for the current screen, or null.
    public DraraRix.Desktop.Help.HelpArticle? CurrentGuide => DraraRix.Desktop.Help.HelpLibrary.ForScreen((Page as IPage)?.Key);

    /// Opens the Help & guide screen; from any screen it opens on that
    /// screen's guide, and from the Help & guide screen it focuses the named
    /// one.
    [RelayCommand]
    public async Task OpenHelpAsync(string? slug = null)
    {
        // Does nothing before sign-in. If Help is already open, it only switches to the named
        // guide, and a null slug leaves it as it is.
        if (!Connected) return;
        if (Page is HelpViewModel open) { if (slug != null) open.Show(slug); return; }
        var page = new HelpViewModel(this);
        // With no slug, the guide for the screen being left is used, and it may be null.
        page.Show(slug ?? CurrentGuide?.Slug);
        await ShowAsync(page);
    }

    public void ShowLocked(string message)
    {
        // Shows sign-in, then writes the message into its error, provided that page is now on
        // screen.
        ShowSignIn();
        if (Page is SignInViewModel vm) vm.Error = message;
    }

    partial void OnPageChanging(object? oldValue, object? newValue)
    {
        // The handler moves from the old page to the new one, so only the visible page can refresh
        // the top bar.
        if (oldValue is System.ComponentModel.INotifyPropertyChanged previous) previous.PropertyChanged -= PageTextChanged;
        if (newValue is System.ComponentModel.INotifyPropertyChanged next) next.PropertyChanged += PageTextChanged;
    }

    partial void OnPageChanged(object? value)
    {
        // The drawer belongs to the page it was opened on.
        Drawer = null;
        RefreshTopBar();
        // Marks active only the rail entries whose key matches the new page. A page outside the
        // rail, such as the editor or Help, clears every mark.
        foreach (var item in _menuItems.Values)
            item.Active = value is IPage p && p.Key == item.Key;
    }

    partial void OnUserChanged(string value) => OnPropertyChanged(nameof(Initials));

    partial void OnCampusChanged(string value) => OnPropertyChanged(nameof(CampusPill));

    partial void OnLicenceBannerChanged(LicenceBannerInfo? value)
    {
        OnPropertyChanged(nameof(LicenceBannerText));
        OnPropertyChanged(nameof(LicenceBannerRed));
    }

    /// <summary>
    /// Every edit to the filter rebuilds the results.
    /// </summary>
    partial void OnMenuFilterChanged(string value) => FilterMenu();
}
