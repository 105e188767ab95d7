/*
 * Drives the settings area as one page with four modes: a hub of navigation cards and three
 * editing sub-pages for subjects and rooms, sessions and holidays, and campuses. LoadAsync picks
 * the mode, honouring a one-shot static NextMode, then fetches only that mode's data from the API
 * into the observable collections the view binds to. Each sub-page pairs a list with an inline
 * form: Edit commands copy a row into the form fields, and Save commands send them through Run,
 * which clears messages, sets Busy, reports the server's message or the API error, and reloads the
 * list. Holidays arrive one per day and are folded into ranges; their add and remove commands
 * handle errors themselves.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Settings — the hub of cards and the sub-pages for subjects &amp; rooms, sessions &amp;
/// holidays, and campuses.
/// </summary>
public sealed partial class AllSettingsViewModel(DraraRixApi api, IServiceProvider services) : ObservableObject, IPage
{
    /// <summary>
    /// The key stays the same in every mode; only Title, Subtitle and TabKey follow Mode, which is
    /// why the Mode field notifies those three.
    /// </summary>
    public string Key => "settings";
    public string Title => Mode switch
    {
        "subjects" => "Subjects & rooms",
        "calendar" => "Sessions & holidays",
        "campuses" => "Campuses",
        _ => "Settings",
    };

    public string Subtitle => Mode switch
    {
        "subjects" => "Subjects (with Urdu names for result cards) and the rooms and labs the timetable uses",
        "calendar" => "The academic year and the days the school is closed — no registers are due on a holiday",
        "campuses" => "Each campus keeps its own students, registers and receipt series; owners see them side by side",
        _ => "Set up your school once; adjust it any time — history and money already recorded are never rewritten",
    };

    /// <summary>
    /// Looked up from the service provider on each access instead of taken in the constructor;
    /// GetRequiredService throws if ShellViewModel is not registered.
    /// </summary>
    private ShellViewModel Shell => services.GetRequiredService<ShellViewModel>();

    // The active nav tab is the mode the user is in.
    public string TabKey => Mode;

    // Which page of the settings area is showing: hub, subjects, calendar or campuses.
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(TabKey))] private string _mode = "hub";

    // The mode to switch to the next time the page loads; cleared once used.
    internal static string? NextMode;

    /// <summary>
    /// Filled by LoadHubAsync with only the cards this user may open.
    /// </summary>
    public ObservableCollection<SettingsCard> Cards { get; } = [];

    /// <summary>
    /// Error and Status are cleared together before every load and save, so at most one message
    /// from the latest action shows.
    /// </summary>
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    /// <summary>
    /// True only while a Run save or AddHolidayAsync is in flight.
    /// </summary>
    [ObservableProperty] private bool _busy;

    /// <summary>
    /// The last summary from the server; the hub cards build their one-line summaries from it.
    /// </summary>
    [ObservableProperty] private SettingsCounts? _counts;

    // Subjects and rooms. Editing a row fills the form; saving with no id adds a new one.
    public ObservableCollection<SubjectRow> Subjects { get; } = [];
    public ObservableCollection<RoomRow> Rooms { get; } = [];
    /// <summary>
    /// These counts are not observable, so LoadSubjectsAsync raises their change by hand after
    /// refilling the collections.
    /// </summary>
    public string SubjectsCount => Subjects.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string RoomsCount => Rooms.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A null SubjectId means the form adds a subject; an id from EditSubject makes the same form
    /// save over that subject.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(SubjectButton))]
    private string? _subjectId;
    [ObservableProperty] private string _subjectCode = "";
    [ObservableProperty] private string _subjectName = "";
    [ObservableProperty] private string _subjectNameUr = "";
    /// <summary>
    /// Reads Add while SubjectId is null and Save once a row has been picked for editing.
    /// </summary>
    public string SubjectButton => L.Instance.Get(SubjectId is null ? "Add" : "Save");

    [ObservableProperty][NotifyPropertyChangedFor(nameof(RoomButton))]
    private string? _roomId;
    [ObservableProperty] private string _roomName = "";
    [ObservableProperty] private string _roomKind = "classroom";
    /// <summary>
    /// Kept as text for the box; SaveRoomAsync sends "30" as 30 and an empty or non-numeric value
    /// such as "thirty" as no capacity.
    /// </summary>
    [ObservableProperty] private string _roomSeats = "";
    public string RoomButton => L.Instance.Get(RoomId is null ? "Add" : "Save");
    /// <summary>
    /// Built anew on each read, pairing the stored kind key with its display word; the keys include
    /// RoomKind's default "classroom".
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> RoomKinds =>
    [
        new("classroom", L.Instance.Get("Classroom")),
        new("lab", L.Instance.Get("Lab")),
        new("hall", L.Instance.Get("Hall")),
        new("other", L.Instance.Get("Other")),
    ];

    // Sessions, and the holidays grouped into ranges.
    public ObservableCollection<SessionRow> Sessions { get; } = [];
    public ObservableCollection<HolidayRange> Holidays { get; } = [];
    [ObservableProperty][NotifyPropertyChangedFor(nameof(SessionButton))]
    private string? _sessionId;
    [ObservableProperty] private string _sessionName = "";
    [ObservableProperty] private DateTime? _sessionStarts;
    [ObservableProperty] private DateTime? _sessionEnds;
    public string SessionButton => L.Instance.Get(SessionId is null ? "Add" : "Save");
    [ObservableProperty] private string _holidayLabel = "";
    [ObservableProperty] private DateTime? _holidayFrom;
    [ObservableProperty] private DateTime? _holidayTo;
    /// <summary>
    /// Counts holiday days, not ranges: ranges of 3 days and 1 day give 4.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ClosedDays))]
    private int _holidayDays;
    public string ClosedDays => L.T(":n school day(s) closed", ("n", HolidayDays));

    // Campuses, and the add/edit form shown while CampusOpen is set.
    public ObservableCollection<CampusRow> Campuses { get; } = [];
    [ObservableProperty] private bool _campusOpen;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(NewCampus), nameof(CampusFormTitle), nameof(CampusButton))]
    private string? _campusId;
    [ObservableProperty] private string _campusName = "";
    [ObservableProperty] private string _campusCode = "";
    [ObservableProperty] private string _campusPrefix = "";
    [ObservableProperty] private string _campusCity = "";
    [ObservableProperty] private string _campusAddress = "";
    [ObservableProperty] private string _campusPhone = "";
    [ObservableProperty] private string _campusNtn = "";
    // The name of the campus the form is editing, for the form's title.
    private string _campusEditing = "";
    public bool NewCampus => CampusId is null;
    /// <summary>
    /// Because _campusEditing is a plain field, AddCampus and EditCampus raise CampusFormTitle
    /// themselves after changing it.
    /// </summary>
    public string CampusFormTitle => NewCampus
        ? L.Instance.Get("New campus")
        : L.T("Edit :name", ("name", _campusEditing));
    public string CampusButton => L.Instance.Get(NewCampus ? "Create campus" : "Save campus");

    public async Task LoadAsync()
    {
        // A pending NextMode wins over whatever mode was left from the last visit, and is cleared
        // so it applies once.
        if (NextMode is { } mode) { NextMode = null; Mode = mode; }
        Error = Status = null;
        // Only ApiException is caught and shown in Error; any other exception reaches the caller.
        try
        {
            switch (Mode)
            {
                case "subjects": await LoadSubjectsAsync(); break;
                case "calendar": await LoadCalendarAsync(); break;
                case "campuses": await LoadCampusesAsync(); break;
                default: await LoadHubAsync(); break;
            }
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>
    /// LoadAsync reads NextMode first, so a pending NextMode overrides the mode passed here.
    /// </summary>
    public async Task ShowModeAsync(string mode)
    {
        Mode = mode;
        await LoadAsync();
    }

    // Each settings sub-page is a nav tab of its own.
    [RelayCommand]
    private Task Tab(string key) => SettingsNav.GoAsync(Shell, key);

    /// <summary>
    /// Fetches the counts, then rebuilds every card and keeps those the user may open.
    /// </summary>
    private async Task LoadHubAsync()
    {
        var counts = await api.SettingsCountsAsync();
        Counts = counts;

        // The settings sub-pages need the settings.manage permission; the card designer follows
        // the ID cards page; every other card shows only when its page is in the user's nav.
        var allowed = Shell.Nav.SelectMany(s => s.Items).Select(i => i.Key).ToHashSet();
        // True when the user holds settings.manage; this alone gates the three sub-pages of this
        // view model.
        var owner = Shell.Permissions.Contains("settings.manage");
        // Each entry is key, icon, title, summary and description. The classes card names the
        // session when Counts.Session is set and says "this session" otherwise; the calendar card
        // joins its two parts with " · ".
        List<SettingsCard> all =
        [
            new("users", "users-four", "Users & roles", L.T(":users active sign-ins · :roles roles", ("users", counts.Users), ("roles", counts.Roles)), "Add staff, give roles per campus, reset passwords, edit what each role may do."),
            new("modules", "puzzle-piece", "Modules", L.Instance.Get("Switch modules on or off"), "Switch whole parts of DraraRix on or off, so everyone sees only what this school uses."),
            new("classes", "chalkboard", "Classes & sections", counts.Session is { } s ? L.T(":classes classes · :sections sections in :session", ("classes", counts.Classes), ("sections", counts.Sections), ("session", s)) : L.T(":classes classes · :sections sections in this session", ("classes", counts.Classes), ("sections", counts.Sections)), "Sections, medium and shift, capacity and the class teacher who takes the daily register."),
            new("subjects", "books", "Subjects & rooms", L.T(":n subjects", ("n", counts.Subjects)), "Subjects with Urdu names for result cards; classrooms and labs for the timetable."),
            new("fees-settings", "coins", "Fees & banks", L.T(":heads fee heads · :banks bank account(s)", ("heads", counts.Heads), ("banks", counts.Banks)), "Fee heads, the monthly and one-time fee for every class, and the bank printed on challans."),
            new("calendar", "calendar-blank", "Sessions & holidays", (counts.Session is { } name ? L.T("Current session :name", ("name", name)) : L.Instance.Get("No session yet")) + " · " + L.T(":n upcoming holiday(s)", ("n", counts.Holidays)), "Academic sessions and holidays — no registers are due on a holiday."),
            new("campuses", "buildings", "Campuses", L.T(":n campus(es)", ("n", counts.Campuses)), "Campus names, codes, addresses and phones; add a campus with its own receipt series."),
            new("documents", "paint-brush-household", "Documents & branding", L.Instance.Get("Logo, colours, challans, receipts, result cards"), "What prints on every document, with a live preview."),
            new("printers", "printer", "Printers", L.T("This computer · :name", ("name", Environment.MachineName)), "Which printer, paper and copies for receipts, challans, result cards and ID cards — set on each computer."),
            new("notifications", "bell-ringing", "SMS & WhatsApp notifications", L.Instance.Get("Your choice, one by one"), "Absent alerts, fee received, results, salary paid: switch each on, pick SMS or WhatsApp, edit the words."),
            new("card-designer", "identification-card", "ID card design", L.Instance.Get("Front and back, QR verification"), "Design the student card and publish it for the next issue."),
            new("subscription", "crown-simple", "Subscription", L.Instance.Get("Plan, usage and invoices"), "Change plan or send a payment reference."),
            new("support", "lifebuoy", "Help & support", L.Instance.Get("Tickets with Fenrelia"), "Ask a question or report a problem; follow the answer here."),
            new("sync", "arrows-clockwise", "Cloud sync", L.Instance.Get("Connection and pending changes"), "How current the cloud copy is for families and owners."),
            new("online-settings", "plugs-connected", "Online fee payment", "JazzCash · Easypaisa", "Parents pay from the parent portal; a receipt is made only when the gateway confirms the money"),
            new("biometric", "fingerprint", "Biometric machines", L.Instance.Get("Staff attendance"), "Fingerprint / face machines send punches here; the first is the check-in, the last the check-out"),
            new("backups", "database", "Backups", SettingsWords.Get("Copies of the campus database"), "A copy of the whole school database every night and whenever you ask; each one is checked before it is kept."),
            new("updates", "arrow-circle-up", DraraRix.Desktop.Services.AutoUpdate.UpdateWords.Get("Software update"), DraraRix.Desktop.Services.AutoUpdate.UpdateWords.Get("Automatic updates are on"), DraraRix.Desktop.Services.AutoUpdate.UpdateWords.Get("Never while a cash drawer or a counter is in use; when DraraRix is closed, or at night.")),
        ];
        // The filter below, by example: a user without settings.manage whose nav has "users" and
        // "id-cards" sees only the users and ID card design cards. Title and Text go through
        // SettingsWords.Get on the copy made by with; the summary line is left as built.
        Cards.Clear();
        foreach (var c in all) if (c.Key switch
        {
            "subjects" or "calendar" or "campuses" => owner,
            "card-designer" => allowed.Contains("id-cards"),
            _ => allowed.Contains(c.Key),
        }) Cards.Add(c with { Title = SettingsWords.Get(c.Title), Text = SettingsWords.Get(c.Text) });
    }

    // The card designer is a page of its own; every other card goes through the settings navigation.
    [RelayCommand]
    private async Task OpenCard(string key)
    {
        // The card designer opens through Shell.ShowAsync with its own view model; every other key
        // goes through SettingsNav.
        if (key == "card-designer")
        {
            await Shell.ShowAsync(services.GetRequiredService<CardDesignerViewModel>());
            return;
        }
        await SettingsNav.GoAsync(Shell, key);
    }

    private async Task LoadSubjectsAsync()
    {
        // Both lists come from one call, so subjects and rooms are always refreshed together.
        var page = await api.SettingsSubjectsAsync();
        Subjects.Clear();
        foreach (var s in page.Subjects) Subjects.Add(new(s));
        Rooms.Clear();
        foreach (var r in page.Rooms) Rooms.Add(new(r));
        OnPropertyChanged(nameof(SubjectsCount));
        OnPropertyChanged(nameof(RoomsCount));
        // RoomKinds is raised too so its display words are read again.
        OnPropertyChanged(nameof(RoomKinds));
    }

    /// <summary>
    /// A missing Urdu name becomes "" so the text box shows empty rather than null.
    /// </summary>
    [RelayCommand]
    public void EditSubject(SubjectRow row)
    {
        (SubjectId, SubjectCode, SubjectName, SubjectNameUr) = (row.S.Id, row.S.Code, row.S.Name, row.S.NameUr ?? "");
    }

    [RelayCommand]
    private async Task SaveSubjectAsync()
    {
        // A blank code or name returns without any message and without calling the API.
        if (string.IsNullOrWhiteSpace(SubjectCode) || string.IsNullOrWhiteSpace(SubjectName)) return;
        await Run(async () =>
        {
            // The code is trimmed and upper-cased, so " eng " is sent as "ENG"; a blank Urdu name
            // goes as null through Blank. The form is reset only after the API call succeeds, so
            // on an ApiException the typed values stay for another try.
            var r = await api.SaveSubjectAsync(SubjectId, SubjectCode.Trim().ToUpperInvariant(), SubjectName.Trim(), Blank(SubjectNameUr));
            (SubjectId, SubjectCode, SubjectName, SubjectNameUr) = (null, "", "", "");
            // Reloading after the reset means the list shows the saved row with the form empty.
            await LoadSubjectsAsync();
            return r;
        });
    }

    /// <summary>
    /// A missing capacity becomes "" in the seats box.
    /// </summary>
    [RelayCommand]
    public void EditRoom(RoomRow row)
    {
        (RoomId, RoomName, RoomKind, RoomSeats) =
            (row.R.Id, row.R.Name, row.R.Kind, row.R.Capacity?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
    }

    [RelayCommand]
    private async Task SaveRoomAsync()
    {
        // A blank room name returns without calling the API; kind and seats may be left as they
        // are.
        if (string.IsNullOrWhiteSpace(RoomName)) return;
        await Run(async () =>
        {
            // Parsed with the invariant culture, after trimming; anything that fails to parse is
            // sent as null.
            int? seats = int.TryParse(RoomSeats.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
            var r = await api.SaveRoomAsync(RoomId, RoomName.Trim(), RoomKind, seats);
            (RoomId, RoomName, RoomKind, RoomSeats) = (null, "", "classroom", "");
            // Reloads both lists after the form has gone back to an empty classroom.
            await LoadSubjectsAsync();
            return r;
        });
    }

    /// <summary>
    /// Refills sessions, then folds the per-day holidays into ranges and updates the day count.
    /// </summary>
    private async Task LoadCalendarAsync()
    {
        var page = await api.SettingsCalendarAsync();
        Sessions.Clear();
        foreach (var s in page.Sessions) Sessions.Add(new(s));
        Holidays.Clear();
        // Holidays arrive one per day, but a school calendar reads in ranges: consecutive
        // days carrying the same name become one row, and removing a range removes each of
        // its days. A 3-day gap still counts as consecutive so a weekend or closed Friday
        // between two days of the same name keeps them one range instead of two rows.
        var today = DateOnly.FromDateTime(AttendanceFormat.Now);
        // Each range carries the ids of all its days so that RemoveHolidayAsync can remove them
        // together.
        var ranges = new List<(string Label, DateOnly From, DateOnly To, List<string> Ids)>();
        foreach (var h in page.Holidays)
        {
            var on = SessionRow.Day(h.Date);
            // Each day is compared only with the last range, so the folding relies on
            // page.Holidays coming in date order. Example: "Eid" on the 10th, 11th and 14th joins
            // into one range from the 10th to the 14th with three ids (gaps of 1 and 3); a day
            // with another label in between, or a gap of 4, starts a new range.
            if (ranges.Count > 0 && ranges[^1].Label == h.Label && on.DayNumber - ranges[^1].To.DayNumber <= 3)
            {
                // The tuple is a value, so the last entry is replaced with a new To date; the Ids
                // list is shared by reference, so the Add below already updates it.
                var r = ranges[^1];
                r.Ids.Add(h.Id);
                ranges[^1] = (r.Label, r.From, on, r.Ids);
            }
            else ranges.Add((h.Label, on, on, [h.Id]));
        }
        // Every range holds at least one id, since each starts with the day that opened it.
        foreach (var r in ranges) Holidays.Add(new(r.Label, r.From, r.To, r.Ids, today));
        // Set from the raw day list, not from the ranges.
        HolidayDays = page.Holidays.Count;
        // These flags are computed and not observable, so their change is raised by hand; both
        // stay false outside calendar mode.
        OnPropertyChanged(nameof(NoSessions));
        OnPropertyChanged(nameof(NoHolidays));
    }

    public bool NoSessions => Mode == "calendar" && Sessions.Count == 0;
    public bool NoHolidays => Mode == "calendar" && Holidays.Count == 0;

    /// <summary>
    /// Start and end dates pass through SessionRow.Day and become midnight DateTime values for the
    /// date pickers.
    /// </summary>
    [RelayCommand]
    public void EditSession(SessionRow row)
    {
        (SessionId, SessionName, SessionStarts, SessionEnds) = (row.S.Id, row.S.Name, SessionRow.Day(row.S.StartsOn).ToDateTime(TimeOnly.MinValue), SessionRow.Day(row.S.EndsOn).ToDateTime(TimeOnly.MinValue));
    }

    [RelayCommand]
    private async Task SaveSessionAsync()
    {
        // All three are required; the pattern also binds the chosen dates as from and to.
        if (string.IsNullOrWhiteSpace(SessionName) || SessionStarts is not { } from || SessionEnds is not { } to) return;
        await Run(async () =>
        {
            // DateOnly.FromDateTime drops any time part the pickers carry.
            var r = await api.SaveSessionAsync(SessionId, SessionName.Trim(), DateOnly.FromDateTime(from), DateOnly.FromDateTime(to));
            (SessionId, SessionName, SessionStarts, SessionEnds) = (null, "", null, null);
            await LoadCalendarAsync();
            return r;
        });
    }

    // A holiday with an end date is recorded for every day in the range.
    [RelayCommand]
    private async Task AddHolidayAsync()
    {
        // HolidayTo is optional; when it is empty only the one day is sent.
        if (string.IsNullOrWhiteSpace(HolidayLabel) || HolidayFrom is not { } from) return;
        // Follows the same message, Busy and error steps as Run, written out here for the holiday
        // call.
        Error = Status = null;
        Busy = true;
        try
        {
            var result = await api.AddHolidayAsync(DateOnly.FromDateTime(from),
                HolidayTo is { } to ? DateOnly.FromDateTime(to) : null, HolidayLabel.Trim());
            (HolidayLabel, HolidayFrom, HolidayTo) = ("", null, null);
            await LoadCalendarAsync();
            // Set after the reload so the message shows against the refreshed list.
            Status = L.Error(result.Message, result.Template, result.Args);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }

    // Removing a holiday range asks first, on the row itself.
    [RelayCommand]
    private static void AskRemoveHoliday(HolidayRange h) => h.Confirming = true;

    [RelayCommand]
    private static void KeepHoliday(HolidayRange h) => h.Confirming = false;

    [RelayCommand]
    private async Task RemoveHolidayAsync(HolidayRange h)
    {
        // Busy is not set here. On success the reload replaces the confirming row; on an
        // ApiException Confirming is turned off so the row leaves its confirm state.
        Error = Status = null;
        try
        {
            // The first id goes apart from the rest; Ids always has at least one entry, so Ids[0]
            // exists.
            var result = await api.RemoveHolidayAsync(h.Ids[0], h.Ids.Skip(1).ToList());
            await LoadCalendarAsync();
            Status = L.Error(result.Message, result.Template, result.Args);
        }
        catch (ApiException ex) { h.Confirming = false; Error = ApiErrorText.Text(ex); }
    }

    private async Task LoadCampusesAsync()
    {
        var page = await api.SettingsCampusesAsync();
        Campuses.Clear();
        // The current campus is marked by comparing names with Shell.Campus.
        foreach (var c in page.Campuses) Campuses.Add(new(c, c.Name == Shell.Campus));
    }

    [RelayCommand]
    public void AddCampus()
    {
        // Every field is reset so nothing from an earlier edit carries into a new campus.
        _campusEditing = "";
        (CampusId, CampusName, CampusCode, CampusPrefix) = (null, "", "", "");
        (CampusCity, CampusAddress, CampusPhone, CampusNtn) = ("", "", "", "");
        // If CampusId was already null its setter raises nothing, so the title is raised here.
        OnPropertyChanged(nameof(CampusFormTitle));
        CampusOpen = true;
    }

    [RelayCommand]
    public void EditCampus(CampusRow row)
    {
        var c = row.C;
        _campusEditing = c.Name;
        (CampusName, CampusCode, CampusPrefix) = (c.Name, c.Code, c.SeriesPrefix);
        (CampusCity, CampusAddress, CampusPhone, CampusNtn) = (c.City ?? "", c.Address ?? "", c.Phone ?? "", c.Ntn ?? "");
        // Set last so its notifications of NewCampus, CampusFormTitle and CampusButton see the new
        // name; the explicit raise below covers editing the same campus twice, when the setter
        // raises nothing.
        CampusId = c.Id;
        OnPropertyChanged(nameof(CampusFormTitle));
        CampusOpen = true;
    }

    /// <summary>
    /// Only hides the form; the field values stay until the next AddCampus or EditCampus.
    /// </summary>
    [RelayCommand] private void CloseCampus() => CampusOpen = false;

    [RelayCommand]
    private async Task SaveCampusAsync()
    {
        // Name and code are required; the other fields may be blank.
        if (string.IsNullOrWhiteSpace(CampusName) || string.IsNullOrWhiteSpace(CampusCode)) return;
        await Run(async () =>
        {
            // The series prefix is sent only for a new campus and as null when editing. City,
            // address and phone go through Blank, but the NTN is only trimmed, so a blank NTN is
            // sent as "".
            var input = new CampusInput(CampusName.Trim(), CampusCode.Trim().ToUpperInvariant(),
                NewCampus ? CampusPrefix.Trim().ToUpperInvariant() : null, Blank(CampusCity), Blank(CampusAddress), Blank(CampusPhone), CampusNtn.Trim());
            var result = await api.SaveCampusAsync(CampusId, input);
            // The form closes only after a successful save; on an ApiException it stays open with
            // the entries.
            CampusOpen = false;
            await LoadCampusesAsync();
            return result;
        });
    }

    /// <summary>
    /// The save delegate does the API call, resets its form and reloads its list, returning the
    /// server's SavedItem; Run turns that into Status, or an ApiException into Error, and always
    /// clears Busy.
    /// </summary>
    private async Task Run(Func<Task<SavedItem>> save)
    {
        Error = Status = null;
        Busy = true;
        try
        {
            var info = await save();
            Status = L.Error(info.Message, info.Template, info.Args);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Turns empty or whitespace-only input into null and trims anything else, so "  " gives null
    /// and " Lahore " gives "Lahore".
    /// </summary>
    private static string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
