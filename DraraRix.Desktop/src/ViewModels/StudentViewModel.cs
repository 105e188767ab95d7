/*
 * Backs the student profile page: LoadAsync fetches one StudentProfile into P for StudentId, and
 * nearly every public property derives its text, list or flag from P each time it is read. Because
 * those properties are computed, OnPChanged raises change notifications for them whenever P is
 * replaced, so a new derived property must be added there too. Guardian, rights and family-login
 * commands run through Act, which clears messages, calls the API, reloads the profile and then
 * shows the server's message or the API error text. Fee, charge, certificate and edit commands
 * hand off to shell pages, the drawer or document windows.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows.Input;
using DraraRix.Client;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client.Http;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using DraraRix.Desktop.Services;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class StudentViewModel(DraraRixApi api, IServiceProvider services, DocumentPrinter printer) : ObservableObject, IPage
{
    /// <summary>
    /// Must be set before LoadAsync or any command that sends it to the API; it starts empty.
    /// </summary>
    public string StudentId { get; set; } = "";
    public string Key => "students";
    /// <summary>
    /// Until a profile is loaded the title falls back to the localized word "Student".
    /// </summary>
    public string Title => P?.Student.FullName ?? Support.L.Instance.Get("Student");
    public string Subtitle => P is null ? "" : $"{P.Class} · {P.Student.AdmissionNo}";
    /// <summary>
    /// Collection spreads add Collect, Challan and Edit only when the server's flags allow them;
    /// Admission form and Certificate are always present once P is loaded, and the list is empty
    /// before that.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => P is null ? [] :
    [
        .. P.CanCollect ? new[] { new PageAction("Collect fee", "money", CollectCommand, Primary: true) } : [],
        .. P.CanChallan ? new[] { new PageAction("Issue challan", "bank", ChallanCommand) } : [],
        new("Admission form", "printer", AdmissionFormCommand),
        new("Certificate", "certificate", CertificateCommand),
        .. P.CanEdit ? new[] { new PageAction("Edit", "pencil-simple", EditCommand) } : [],
    ];
    /// <summary>
    /// Labels are written as localization keys, then translated and upper-cased afterwards through
    /// the with-expression, so they must stay in key form here. Medium is title-cased with the
    /// invariant culture before lookup, for example "english" becomes "English".
    /// </summary>
    public IReadOnlyList<LabelValue> Facts => P is null ? [] : new[]
    {
        new LabelValue("Admission no", P.Student.AdmissionNo),
        new("Class", P.Class),
        new("Roll", P.Student.RollNo ?? "—"),
        new("Session", P.Student.SessionName ?? "—"),
        new("Medium", P.Student.Medium is { } me ? Support.L.Instance.Get(System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(me)) : "—"),
        new("Family", P.Student.FamilyCode ?? "—"),
        new("Admitted", Dates.Short(P.Student.AdmittedOn)),
    }.Select(f => f with { Label = Support.L.Instance.Get(f.Label).ToUpperInvariant() }).ToList();
    /// <summary>
    /// Takes the first character of at most two space-separated words: "Ali Raza Khan" gives "AR",
    /// and repeated spaces are skipped by RemoveEmptyEntries.
    /// </summary>
    public string Initials => P is null ? "" : string.Concat(P.Student.FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => w[0]));
    /// <summary>
    /// Gender "F" or "M" picks the template and any other value falls to "Child of"; a null or
    /// empty father name shows a dash.
    /// </summary>
    public string ParentLine => P is null ? "" : Support.L.T(P.Student.Gender == "F" ? "Daughter of :name" : P.Student.Gender == "M" ? "Son of :name" : "Child of :name", ("name", P.Student.FatherName is { Length: > 0 } n ? n : "—"));
    public string StatusText => P is null ? "" : Support.L.Instance.Get(System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(P.Student.Status));
    /// <summary>
    /// Compares against lowercase "active" exactly; with no profile the null comparison gives
    /// false.
    /// </summary>
    public bool Active => P?.Student.Status == "active";
    public decimal Payable => P?.Fees?.Summary.Payable ?? 0;
    public string OverdueText
    {
        get
        {
            // Overdue wins over advance; only the first four unpaid months are listed, each
            // shortened through MonthName, and with neither overdue nor advance the text says all
            // fees are cleared.
            var f = P?.Fees; if (f is null) return "";
            return f.Summary.Overdue > 0
                ? Support.L.T(":amount overdue", ("amount", Pkr.Format(f.Summary.Overdue))) + (f.Summary.Months.Count > 0 ? " · " + string.Join(", ", f.Summary.Months.Take(4).Select(MonthName)) : "")
                : f.Summary.Advance > 0 ? Support.L.T(":amount held in advance", ("amount", Pkr.Format(f.Summary.Advance))) : Support.L.Instance.Get("All fees cleared");
        }
    }

    /// <summary>
    /// Appends "-01" so a yyyy-MM string parses as the first day of that month, then prints the
    /// short month name in the UI culture; anything unparsable is returned as given.
    /// </summary>
    private static string MonthName(string ym) => !DateOnly.TryParseExact(ym + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
        ? ym
        : d.ToString("MMM", Support.L.Instance.Culture);

    /// <summary>
    /// Parses invariantly and prints 12-hour time, so "14:30:00" becomes "2:30 PM"; unparsable text
    /// comes back unchanged and null becomes "".
    /// </summary>
    private static string Clock12(string hms) => !TimeOnly.TryParse(hms, CultureInfo.InvariantCulture, out var t) ? hms ?? "" : t.ToString("h:mm tt", CultureInfo.InvariantCulture);
    public string AttendanceSubOrNone => P?.Attendance.DayRate is null ? Support.L.Instance.Get("No register submitted yet") : AttendanceSub;
    /// <summary>
    /// One decimal place, so 92.34 shows as "92.3%"; a null rate shows a dash.
    /// </summary>
    public string AttendanceRate => P?.Attendance.DayRate is { } r ? r.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "—";
    /// <summary>
    /// Status keys missing from Counts count as 0 through GetValueOrDefault.
    /// </summary>
    public string AttendanceSub => P is null ? "" : Support.L.T(":absent absent · :late late · :leave leave of :days days", ("absent", P.Attendance.Counts.GetValueOrDefault("absent")), ("late", P.Attendance.Counts.GetValueOrDefault("late")), ("leave", P.Attendance.Counts.GetValueOrDefault("leave")), ("days", P.Attendance.DaysMarked));
    /// <summary>
    /// The first published result is treated as the latest one shown in the summary and subject
    /// lines.
    /// </summary>
    public PublishedResult? Latest => P?.Results.FirstOrDefault();
    /// <summary>
    /// Result data is untyped JSON, so each field is probed by name and a missing field shows a
    /// dash or nothing.
    /// </summary>
    public string ResultFigure => Latest is { Data: var d } && d.TryGetProperty("percentage", out var p) ? Num(p) + "%" : "—";
    public string ResultGrade => Latest is { Data: var d } && d.TryGetProperty("grade", out var g) ? g.ToString() : "";
    /// <summary>
    /// Position is added only when present and not JSON null; a missing ranked_out_of shows "?".
    /// </summary>
    public string ResultSub => Latest is { } r ? r.Exam + (r.Data.TryGetProperty("position", out var pos) && pos.ValueKind != JsonValueKind.Null ? " · " + Support.L.T("position :n of :m", ("n", pos), ("m", r.Data.TryGetProperty("ranked_out_of", out var m) ? m.ToString() : "?")) : "") : Support.L.Instance.Get("No published result yet");
    /// <summary>
    /// Counts the student plus siblings: two siblings give "3 children", none gives "1 child".
    /// </summary>
    public string FamilyFigure => P is null ? "" : (P.Siblings.Count + 1) + " " + Support.L.Instance.Get(P.Siblings.Count > 0 ? "children" : "child");
    public string FamilySub => P is null ? "" : Support.L.T(":n linked guardian(s)", ("n", P.Guardians.Count)) + (P.Guardians.Any(g => g.HasLogin) ? " · " + Support.L.Instance.Get("family login active") : "");
    /// <summary>
    /// Parses the element's text invariantly and keeps at most two decimals, so "78.500" becomes
    /// "78.5"; text that does not parse is returned as is.
    /// </summary>
    private static string Num(JsonElement e) => double.TryParse(e.ToString(), System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n.ToString("0.##", CultureInfo.InvariantCulture) : e.ToString();

    /// <summary>
    /// Shows eight dues until AllDues is set; MoreDues uses the same threshold, so both numbers
    /// must change together.
    /// </summary>
    public IReadOnlyList<DueItem> Dues => P?.Fees is not { } f ? [] : f.Dues.Take(AllDues ? int.MaxValue : 8).Select(d => new DueItem(d)).ToList();
    public bool MoreDues => P?.Fees is { Dues.Count: > 8 } && !AllDues;
    public string MoreDuesText => P?.Fees is not { } f ? "" : Support.L.T("Show all :n dues", ("n", f.Dues.Count));
    public string LedgerSummary => P?.Fees is not { } f ? "" : Support.L.T("Billed :billed · concessions :concessions · paid :paid", ("billed", Pkr.Format(f.Summary.Dues)), ("concessions", Pkr.Format(f.Summary.Concessions)), ("paid", Pkr.Format(f.Summary.Paid)));
    public IReadOnlyList<ChallanItem> Challans => P?.Fees?.Challans.Select(c => new ChallanItem(c)).ToList() ?? [];
    public IReadOnlyList<ReceiptItem> Receipts => P?.Fees?.Payments.Select(p => new ReceiptItem(p)).ToList() ?? [];
    /// <summary>
    /// Stored rather than derived so per-guardian edits (rights, reason, email, password) survive
    /// repeated reads; it is rebuilt only in OnPChanged.
    /// </summary>
    public IReadOnlyList<GuardianItem> Guardians { get; private set; } = [];
    /// <summary>
    /// Existing family guardians are keyed by Id, followed by an entry with an empty key for
    /// someone new; picking that entry makes NewPerson true.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> FamilyGuardianChoices => P is null ? [] : P.FamilyGuardians.Select(g => new KeyValuePair<string, string>(g.Id, g.FullName + (g.Phone is not null ? " · " + g.Phone : "") + " " + Support.L.Instance.Get("(already in this family)"))).Append(new KeyValuePair<string, string>("", Support.L.Instance.Get("Someone new…"))).ToList();
    public bool HasFamilyGuardians => P?.FamilyGuardians.Count > 0;
    /// <summary>
    /// True for a null or empty ExistingGuardian, which decides whether LinkGuardian sends an id or
    /// new person details.
    /// </summary>
    public bool NewPerson => string.IsNullOrEmpty(ExistingGuardian);
    public IReadOnlyList<KeyValuePair<string, string>> Relations { get; } =
    [
        new("father", Support.L.Instance.Get("Father")), new("mother", Support.L.Instance.Get("Mother")),
        new("guardian", Support.L.Instance.Get("Guardian")), new("other", Support.L.Instance.Get("Other")),
    ];
    /// <summary>
    /// All rights start on; these toggles are not reset after a guardian is linked, so the next add
    /// starts from the last choices.
    /// </summary>
    public IReadOnlyList<RightChoice> NewRights { get; } =
    [
        new("can_view_attendance", "Attendance", true),
        new("can_view_fees", "Fees", true),
        new("can_view_results", "Results", true),
        new("can_pay", "Pay", true),
        new("can_apply_leave", "Apply leave", true),
    ];

    /// <summary>
    /// The profile reloads before Status is set so the new message sits beside fresh data; when the
    /// call throws, no reload happens. Only ApiException is caught, and a failing reload sets Error
    /// through LoadAsync while Status still gets the message.
    /// </summary>
    async Task Act(Func<Task<string>> call)
    {
        Status = Error = null;
        try { var msg = await call(); await LoadAsync(); Status = msg; }
        catch (ApiException x) { Error = Support.ApiErrorText.Text(x); }
    }

    /// <summary>
    /// Replacing P triggers OnPChanged, which refreshes Guardians and every derived property.
    /// </summary>
    [ObservableProperty] private StudentProfile? _p;
    [ObservableProperty] private string? _error, _status;
    [ObservableProperty] private bool _allDues;
    [ObservableProperty] private bool _adding;
    [ObservableProperty] private string? _existingGuardian;
    [ObservableProperty] private string _newName = "", _newPhone = "", _newCnic = "", _newRelation = "father";
    [ObservableProperty] private FamilyLoginSet? _familyLogin;
    [ObservableProperty] private string? _familyPassword;

    /// <summary>
    /// Preselects the first family guardian, or "" (a new person) when the family has none.
    /// </summary>
    [RelayCommand] private void StartAdding() { Adding = true; ExistingGuardian = P?.FamilyGuardians.FirstOrDefault()?.Id ?? ""; }
    [RelayCommand] private void CancelAdding() => Adding = false;

    [RelayCommand]
    private Task LinkGuardianAsync() => Act(async () =>
    {
        // Sends either the existing guardian's id or the trimmed name, phone and CNIC, never both,
        // along with the keys of the rights switched on.
        var r = await api.AddGuardianAsync(StudentId, new NewGuardian(
            NewPerson ? null : ExistingGuardian,
            NewPerson ? NewName.Trim() : null,
            NewPerson ? NewPhone.Trim() : null,
            NewPerson ? NewCnic.Trim() : null,
            NewRelation, false, NewRights.Where(x => x.On).Select(x => x.Key).ToList()));
        // The form is cleared only after the API succeeds; on an ApiException Act skips this, so
        // typed values remain for correction. NewRelation is kept.
        Adding = false; NewName = NewPhone = NewCnic = "";
        return r.Message;
    });

    [RelayCommand]
    private Task SaveRightsAsync(GuardianItem g) => Act(async () =>
        (await api.SetGuardianRightsAsync(g.G.LinkId, g.Choices.Where(c => c.On).Select(c => c.Key).ToList(), g.Primary)).Message);

    [RelayCommand]
    private Task RemoveGuardianAsync(GuardianItem g) => Act(async () => (await api.RevokeGuardianAsync(g.G.LinkId, g.Reason.Trim())).Message);

    [RelayCommand]
    private Task CreateLoginAsync(GuardianItem g) => Act(async () =>
    {
        // The password typed on the item is kept in FamilyPassword next to the result so it can be
        // shown after the login is created.
        var r = await api.CreateFamilyLoginAsync(g.G.Id, g.Email.Trim(), g.Phone.Trim(), g.Password);
        (FamilyLogin, FamilyPassword) = (r, g.Password);
        return r.Message;
    });

    [RelayCommand]
    private Task ResetLoginAsync(GuardianItem g) => Act(async () =>
    {
        var r = await api.ResetFamilyLoginAsync(g.G.Id, g.Password);
        (FamilyLogin, FamilyPassword) = (r, g.Password);
        return r.Message;
    });

    /// <summary>
    /// Sends the opposite of the guardian's current LoginActive, turning the login off if on and on
    /// if off.
    /// </summary>
    [RelayCommand]
    private Task SwitchLoginAsync(GuardianItem g) => Act(async () => (await api.SetFamilyLoginActiveAsync(g.G.Id, !g.G.LoginActive)).Message);

    [RelayCommand]
    private async Task AdmissionFormAsync()
    {
        // Errors from the print flow surface in Error instead of being thrown to the view.
        try { await AdmissionFormPrint.OpenAsync(api, printer, StudentId, "both"); }
        catch (ApiException x) { Error = Support.ApiErrorText.Text(x); }
    }

    [RelayCommand]
    private async Task CertificateAsync()
    {
        // The form comes from the container and gets StudentId before the shell shows it.
        var form = services.GetRequiredService<CertificateFormViewModel>();
        form.StudentId = StudentId;
        await services.GetRequiredService<ShellViewModel>().ShowAsync(form);
    }

    [RelayCommand]
    private void Edit(string? tab)
    {
        if (P is null) return;
        var shell = services.GetRequiredService<ShellViewModel>();
        // Opens the "details" tab when none is given; after a save the callback closes the drawer,
        // reloads the profile, then shows the message.
        shell.Drawer = new StudentEditViewModel(api, P, tab ?? "details", async message =>
        {
            shell.CloseDrawer();
            await LoadAsync();
            Status = message;
        });
    }

    public IReadOnlyList<TimelineItem> Timeline => P?.Timeline.Select(t => new TimelineItem(t)).ToList() ?? [];
    public IReadOnlyList<DocumentItem> Documents => P?.Documents.Select(d => new DocumentItem(d)).ToList() ?? [];
    /// <summary>
    /// The pickup time is added to the stop in 12-hour form only when one is given; a missing
    /// driver shows a dash.
    /// </summary>
    public IReadOnlyList<LabelValue> Transport => P?.Transport is not { } t ? [] : new LabelValue[] { new(Support.L.Instance.Get("Route"), t.Route), new(Support.L.Instance.Get("Stop"), t.Stop + (t.PickupAt is not null ? " · " + Clock12(t.PickupAt) : "")), new(Support.L.Instance.Get("Driver"), t.DriverName ?? "—") };
    public string TransportFee => P?.Transport is { } t ? Pkr.Format(t.MonthlyFee) + Support.L.Instance.Get("/mo") : "";

    public IReadOnlyList<CalendarMonth> Calendar => P is null ? [] : P.Attendance.Months.Select(m =>
    {
        // Null cells are skipped and dates are parsed invariantly; the first date in the
        // dictionary stands for its month, and a month with no marked cells gets the default date
        // and is filtered out below.
        var day = m.Cells.Where(c => c is not null).ToDictionary(c => DateOnly.Parse(c!.Date, CultureInfo.InvariantCulture), c => c!.Status);
        return new CalendarMonth(day.Keys.FirstOrDefault(), day);
    }).Where(m => m.Month != default).ToList();

    /// <summary>
    /// Up to four recent absences are listed, with the current year removed from their short dates
    /// so only dates from other years show a year.
    /// </summary>
    public string RatesText => P is null ? "" : Support.L.Instance.Get("Day rate") + " " + (P.Attendance.DayRate?.ToString("0.0", CultureInfo.InvariantCulture) ?? "—") + "%   ·   " + Support.L.Instance.Get("Period rate") + " " + (P.Attendance.PeriodRate?.ToString("0.0", CultureInfo.InvariantCulture) ?? "—") + "%" + (P.Attendance.RecentAbsences.Count > 0 ? "   ·   " + Support.L.Instance.Get("Last absent") + ": " + string.Join(", ", P.Attendance.RecentAbsences.Take(4).Select(d => Dates.Short(d).Replace(" " + DateTime.Today.Year.ToString(CultureInfo.InvariantCulture), ""))) : "");

    /// <summary>
    /// Subjects may arrive as a JSON object, whose values are used, or as an array; any other kind
    /// yields no lines.
    /// </summary>
    public IReadOnlyList<ResultLine> ResultLines => Latest is not { Data: var d } || !d.TryGetProperty("subjects", out var subjects)
        ? []
        : (subjects.ValueKind == JsonValueKind.Object ? subjects.EnumerateObject().Select(x => x.Value) : subjects.ValueKind == JsonValueKind.Array ? subjects.EnumerateArray() : Enumerable.Empty<JsonElement>())
            .Select(s =>
            {
                string g(string k) => s.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : "";
                static string Num0(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
                // A numeric sat of 0 marks the subject absent: it shows "Absent" and a bar of 0.
                var sat = s.TryGetProperty("sat", out var flag) && flag.ValueKind == JsonValueKind.Number && flag.GetInt32() == 0;
                // A failed parse leaves 0; the bar is obtained*100/max, so 45 of 60 gives 75, and
                // a max of 0 gives 0 instead of dividing by zero.
                double.TryParse(g("obtained"), NumberStyles.Number, CultureInfo.InvariantCulture, out var obtained);
                double.TryParse(g("max"), NumberStyles.Number, CultureInfo.InvariantCulture, out var max);
                return new ResultLine(
                    g("subject"),
                    g("subject_ur"),
                    sat ? Support.L.Instance.Get("Absent") : Num0(obtained) + "/" + Num0(max),
                    max > 0 && !sat ? obtained * 100 / max : 0,
                    sat);
            })
            .ToList();

    /// <summary>
    /// Clears Error but leaves Status, so callers can set Status after reloading; replacing P
    /// refreshes the whole page.
    /// </summary>
    public async Task LoadAsync()
    {
        Error = null;
        try { P = await api.StudentAsync(StudentId); }
        catch (ApiException x) { Error = Support.ApiErrorText.Text(x); }
    }

    [RelayCommand] private void ShowAllDues() => AllDues = true;

    [RelayCommand]
    private async Task AddChargeAsync()
    {
        var shell = services.GetRequiredService<ShellViewModel>();
        // Navigates first, then, if the page that opened is the charges page and a profile is
        // loaded, scopes it to this student and selects the student with a hit built from the
        // profile.
        await shell.OpenAsync("charges");
        if (shell.Page is ChargesViewModel charges && P is not null)
        {
            charges.Scope = "student";
            charges.PickStudentCommand.Execute(new StudentHit(P.Student.Id, P.Student.AdmissionNo, P.Student.FullName, P.Student.FullNameUr, P.Student.FatherName, P.Class, P.Student.RollNo, P.Student.FamilyCode, P.Student.FamilyId, P.Student.Status, P.Fees?.Summary.Outstanding ?? 0, P.Fees?.Summary.Payable ?? 0, "exact"));
        }
    }

    [RelayCommand]
    private async Task CollectAsync()
    {
        var shell = services.GetRequiredService<ShellViewModel>();
        await shell.OpenAsync("counter");
        // Prefills the counter search with the admission number once the counter page is showing.
        if (shell.Page is CounterViewModel counter && P is not null) counter.Query = P.Student.AdmissionNo;
    }

    [RelayCommand]
    private async Task ChallanAsync()
    {
        if (P is null) return;
        Error = Status = null;
        try
        {
            // Issues a challan for this student alone, with dates 10 and 15 days from today and no
            // late fee, then reloads and opens the issued document when a snapshot id comes back.
            var issued = await api.IssueChallanAsync(P.Student.Id, DateOnly.FromDateTime(DateTime.Today.AddDays(10)), DateOnly.FromDateTime(DateTime.Today.AddDays(15)), lateFee: 0m, forFamily: false);
            await LoadAsync();
            if (issued.SnapshotId is { } id) await OpenDocumentAsync(id);
        }
        catch (ApiException x) { Error = Support.ApiErrorText.Text(x); }
    }

    [RelayCommand]
    private async Task OpenDocumentAsync(string? snapshotId)
    {
        // A null snapshot id does nothing; the window opens over the application's main window.
        if (snapshotId is null) return;
        try { await DocumentWindow.OpenAsync(System.Windows.Application.Current.MainWindow!, printer, snapshotId); }
        catch (ApiException x) { Error = Support.ApiErrorText.Text(x); }
    }

    partial void OnPChanged(StudentProfile? value)
    {
        // Guardians has a plain setter, so it is rebuilt here and notified below with the computed
        // properties.
        Guardians = value?.Guardians.Select(g => new GuardianItem(g, value.CanLink)).ToList() ?? [];
        OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(Subtitle)); OnPropertyChanged(nameof(Actions));
        OnPropertyChanged(nameof(Facts)); OnPropertyChanged(nameof(Initials)); OnPropertyChanged(nameof(ParentLine));
        OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(Active)); OnPropertyChanged(nameof(Payable));
        OnPropertyChanged(nameof(OverdueText)); OnPropertyChanged(nameof(AttendanceRate)); OnPropertyChanged(nameof(AttendanceSub));
        OnPropertyChanged(nameof(AttendanceSubOrNone)); OnPropertyChanged(nameof(Latest)); OnPropertyChanged(nameof(ResultFigure));
        OnPropertyChanged(nameof(ResultGrade)); OnPropertyChanged(nameof(ResultSub)); OnPropertyChanged(nameof(FamilyFigure));
        OnPropertyChanged(nameof(FamilySub)); OnPropertyChanged(nameof(Dues));
        OnPropertyChanged(nameof(MoreDues)); OnPropertyChanged(nameof(MoreDuesText)); OnPropertyChanged(nameof(LedgerSummary));
        OnPropertyChanged(nameof(Receipts)); OnPropertyChanged(nameof(Challans)); OnPropertyChanged(nameof(Guardians));
        OnPropertyChanged(nameof(FamilyGuardianChoices)); OnPropertyChanged(nameof(HasFamilyGuardians));
        OnPropertyChanged(nameof(Timeline)); OnPropertyChanged(nameof(Documents));
        OnPropertyChanged(nameof(Transport)); OnPropertyChanged(nameof(TransportFee)); OnPropertyChanged(nameof(Calendar));
        OnPropertyChanged(nameof(RatesText)); OnPropertyChanged(nameof(ResultLines));
    }
    /// <summary>
    /// Only the dues list and its "show all" flag depend on AllDues.
    /// </summary>
    partial void OnAllDuesChanged(bool value) { OnPropertyChanged(nameof(Dues)); OnPropertyChanged(nameof(MoreDues)); }
    /// <summary>
    /// NewPerson is computed from ExistingGuardian, so it must be notified whenever the selection
    /// changes.
    /// </summary>
    partial void OnExistingGuardianChanged(string? value) => OnPropertyChanged(nameof(NewPerson));
}
