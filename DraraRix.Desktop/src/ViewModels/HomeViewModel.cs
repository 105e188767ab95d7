/*
 * Drives the home page. LoadAsync fetches the home summary and then the user's own attendance for
 * the day into Home and Duty. Nearly every public property is computed on read from those two, and
 * falls back to an empty string, zero, false or an empty list while data is missing. Commands go
 * through the shell, which is resolved from the service provider, to open pages or reports.
 * Check-in/out calls the API and then rereads Duty, and attention items are mapped to pages by
 * their route string.
 */
using System.Globalization;
using DraraRix.Client;
using DraraRix.Client.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using DraraRix.Desktop.Support;
using System.Windows;
using System.Windows.Media;

namespace DraraRix.Desktop.ViewModels;

/// <summary>Home — the daily briefing: collections, students, attendance, what needs attention and the sync state.</summary>
public sealed partial class HomeViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    /// <summary>
    /// Used to resolve the shell and the view models that commands open; GetRequiredService throws
    /// if a type is not registered.
    /// </summary>
    private readonly IServiceProvider _services;
    public HomeViewModel(DraraRixApi api, IServiceProvider services) { _api = api; _services = services; }

    public string Key => "home";
    public string Title => "Home";
    /// <summary>
    /// The briefing timestamp is shifted to a fixed five-hour offset before formatting, so the date
    /// shown does not follow the machine's time zone; the format string itself goes through
    /// L.Instance first.
    /// </summary>
    public string Subtitle => Home is null ? "" : Home.Briefing.Now.ToOffset(TimeSpan.FromHours(5))
        .ToString(L.Instance["dddd, dd MMMM yyyy"], L.Instance.Culture);
    /// <summary>
    /// The fee counter action appears only when CanCollect is exactly true; a null Home yields no
    /// actions.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => Home?.CanCollect == true ? new[] { new PageAction("Fee counter", "hand-coins", CounterCommand, Primary: true) } : Array.Empty<PageAction>();

    [ObservableProperty] private HomePage? _home;
    [ObservableProperty] private MyAttendanceToday? _duty;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _dutyNotice;
    /// <summary>
    /// Looked up on every access instead of being injected in the constructor.
    /// </summary>
    private ShellViewModel Shell => _services.GetRequiredService<ShellViewModel>();

    // Every figure on the page derives from these two, so a change to either refreshes the whole page.
    partial void OnHomeChanged(HomePage? value) => OnPropertyChanged(string.Empty);
    /// <summary>
    /// An empty property name in PropertyChanged tells WPF bindings that every property may have
    /// changed.
    /// </summary>
    partial void OnDutyChanged(MyAttendanceToday? value) => OnPropertyChanged(string.Empty);

    private Briefing? B => Home?.Briefing;
    public string Greeting
    {
        get
        {
            // Only the first space-separated word of the user name is used; an empty name still
            // gives "Greeting, ." with nothing between the comma and the period.
            var first = Shell.User.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            return B is null ? "" : L.Instance[B.Greeting] + ", " + first + ".";
        }
    }
    /// <summary>
    /// Picks one of three texts (no items, one item, several items), and the count replaces :n.
    /// </summary>
    public string Lead => B is null ? "" : (B.Attention.Count == 0
        ? L.Instance["Everything is on track today. Nothing needs your decision right now."]
        : L.T(B.Attention.Count == 1
            ? ":n thing needs attention today — everything else is running."
            : ":n things need attention today — everything else is running.", ("n", B.Attention.Count)));

    public bool CanTeach => Home?.CanTeach ?? false;
    public bool CanAdmit => Home?.CanAdmit ?? false;
    public bool Finance => Home?.Finance ?? false;
    /// <summary>
    /// A non-null Off hides the whole duty line even when a mark exists.
    /// </summary>
    public bool ShowDuty => Duty is not null && Duty.Off is null;
    // A day the office recorded as absence or leave offers no check-in.
    private bool Away => Duty?.Mark?.Status is "absent" or "leave" or "unpaid_leave";

    private static string Clock(string? hhmm)
        => TimeOnly.TryParse(hhmm, CultureInfo.InvariantCulture, out var t) ? t.ToString("h:mm tt", CultureInfo.InvariantCulture) : hhmm ?? "";

    public string DutyText
    {
        get
        {
            var m = Duty?.Mark;
            // Away is tested before CheckIn, so an absence or leave mark wins even if a check-in
            // time is also present.
            if (m is null || (m.CheckIn is null && !Away)) return L.Instance["Not checked in yet."];
            if (Away)
            {
                // The feed says plain `absent`/`leave`/`unpaid_leave`; name the latter two the way the desk does.
                var kind = m.Status switch { "leave" => "paid leave", "unpaid_leave" => "unpaid leave", _ => m.Status! };
                return $"The office marked you {kind}.";
            }
            // For example, CheckIn "08:40", status "late" and CheckOut "14:00" give "Checked in at
            // 8:40 AM (late) · out at 2:00 PM."
            return $"Checked in at {Clock(m.CheckIn)}{(m.Status == "late" ? " (late)" : "")}" + (m.CheckOut is null ? "" : $" · out at {Clock(m.CheckOut)}") + ".";
        }
    }
    /// <summary>
    /// ShowDuty is evaluated first and requires a non-null Duty, so the null-forgiving access only
    /// runs with a value; once a check-out exists the button is disabled.
    /// </summary>
    public bool CanCheck => ShowDuty && !Away && Duty!.Mark?.CheckOut is null;
    /// <summary>
    /// One command serves both directions; the label and icon switch as soon as CheckIn is set.
    /// </summary>
    public string CheckText => L.Instance[Duty?.Mark?.CheckIn is null ? "Check in" : "Check out"];
    public string CheckIcon => Duty?.Mark?.CheckIn is null ? "sign-in" : "sign-out";
    public bool ShowSetup => (Home?.SetupLeft ?? 0) > 0;
    /// <summary>
    /// A zero or missing SetupLeft keeps this line hidden through ShowSetup.
    /// </summary>
    public string SetupLine => L.T(":n step(s) left to your first printed challan", ("n", Home?.SetupLeft ?? 0));

    // The authoritative figures, net definitions, never derived by summing unlike quantities.
    public string TodayNet => Home?.Today == null ? "" : Pkr.Format(Home.Today.Net);
    /// <summary>
    /// Gross, net and the returned total (refunds plus reversals) are shown as the server sent
    /// them, not recomputed here.
    /// </summary>
    public string TodayNote => Home?.Today == null ? "" : L.T(":n receipts · gross :gross · returned :returned",
        ("n", Home.Today.Receipts), ("gross", Pkr.Format(Home.Today.Gross)), ("returned", Pkr.Format(Home.Today.Refunds + Home.Today.Reversals)));
    public string MonthNet => Home?.Month == null ? "" : Pkr.Format(Home.Month.Net);
    public string MonthNote => L.T(":n receipts", ("n", Home?.Month?.Receipts ?? 0));
    public string Outstanding => Home?.Outstanding is { } o ? Pkr.Format(o) : "";
    /// <summary>
    /// Grouped with commas, so 1234 shows as "1,234"; a null Home gives "".
    /// </summary>
    public string Students => Home?.Students.ToString("#,0", CultureInfo.InvariantCulture) ?? "";
    public string SectionsNote => L.T(":n sections this session", ("n", Home?.Sections ?? 0));
    public bool HasTrend => B?.Trend is not null;
    public string TrendTotal => B?.Trend is null ? "" : Pkr.Format(B.Trend.Total);
    /// <summary>
    /// A missing trend or change counts as up, because it defaults to 0 and 0 &gt;= 0.
    /// </summary>
    public bool ChangeUp => (B?.Trend?.Change ?? 0) >= 0;
    /// <summary>
    /// A value of 12.345 gives "+12.3%" and -4 gives "-4%"; zero also gets a plus sign.
    /// </summary>
    public string ChangeText => B?.Trend?.Change is not { } c ? "" : (c >= 0 ? "+" : "") + c.ToString("0.#", CultureInfo.InvariantCulture) + "%";
    public string ChangeNote => B?.Trend is null ? "" : L.T("vs the 30 days before (:amount)", ("amount", Pkr.Format(B.Trend.Previous)));
    public string TrendNote => B?.Trend is null ? "" : L.T(":n receipts · net of refunds and reversals · same definition as the Report Center", ("n", B.Trend.Receipts.ToString("#,0", CultureInfo.InvariantCulture)));
    // One bar per day, scaled against the busiest day; the last one is today.
    public IReadOnlyList<HomeBar> Bars => B?.Trend is null ? new List<HomeBar>()
        : B.Trend.Points.Select((p, i) => new HomeBar(p, Math.Max(1, B.Trend.Max), i == B.Trend.Points.Count - 1)).ToList();
    public string AxisStart => B?.Trend is { Points.Count: > 0 } t ? ReportText.Date(t.Points[0].Date, "dd MMM") : "";
    /// <summary>
    /// The middle axis label reads point index 14, so it appears only when there are at least 15
    /// points.
    /// </summary>
    public string AxisMid => B?.Trend is { Points.Count: > 14 } t ? ReportText.Date(t.Points[14].Date, "dd MMM") : "";
    public string BestDay => B?.Trend is null ? "" : ReportText.Date(B.Trend.Best.Date, "ddd dd MMM");
    public string BestAmount => B?.Trend is null ? "" : " · " + Pkr.Format(B.Trend.Best.Net);
    /// <summary>
    /// The total is always divided by 30 whatever the point count, then rounded to two decimals; a
    /// total of 45,000 gives 1,500.
    /// </summary>
    public string DailyAverage => B?.Trend is null ? "" : Pkr.Format(Math.Round(B.Trend.Total / 30m, 2));
    public IReadOnlyList<HomeAlert> Attention => B?.Attention.Select(a => new HomeAlert(a)).ToList() ?? new();
    public int AttentionCount => B?.Attention.Count ?? 0;
    public bool AnyRed => B?.Attention.Any(a => a.Tone == "red") ?? false;
    // Attendance ring, class strength and activity.
    private int A(string k) => Home?.Attendance?.GetValueOrDefault(k) ?? 0;
    public bool HasAttendance => Home?.Attendance is not null;
    /// <summary>
    /// Only the four day states are summed; register counts such as submitted, due and upcoming
    /// stay out.
    /// </summary>
    private int Marked => A("present") + A("late") + A("absent") + A("leave");
    /// <summary>
    /// Late counts as attended. With present 40, late 5, absent 3 and leave 2, the rate is 45 × 100
    /// / 50 = 90, shown as "90%". Math.Round on a double rounds .5 to even, and "—" is shown when
    /// nobody is marked.
    /// </summary>
    public string Rate => Marked > 0 ? Math.Round((A("present") + A("late")) * 100.0 / Marked).ToString("0", CultureInfo.InvariantCulture) + "%" : "—";
    // One arc per day state, so the state carries the signal.
    public IReadOnlyList<HomeArc> Arcs
    {
        get
        {
            // With no marks the ring gets no arcs at all.
            if (Marked == 0) return Array.Empty<HomeArc>();
            var parts = new List<(int n, string color)> {
                (A("present"), "#14A37F"),
                (A("late"), "#F5A623"),
                (A("leave"), "#38BDF8"),
                (A("absent"), "#E5484D")
            };
            var list = new List<HomeArc>();
            double start = 0;
            foreach (var (n, color) in parts)
            {
                // Zero counts are skipped so no zero-length arc is drawn.
                if (n == 0) continue;
                var sweep = 360.0 * n / Marked;          // never rounded to whole degrees
                list.Add(new HomeArc(Arc(64, 64, 53.76, start, sweep), ReportText.Brush(color)));
                // Each arc starts where the previous one ended, so in order present, late, leave,
                // absent the sweeps add up to 360.
                start += sweep;
            }
            return list;
        }
    }
    /// <summary>
    /// Angles run clockwise from twelve o'clock: x uses sine and y subtracts cosine because screen
    /// y grows downward, so 90° lands at (cx + r, cy).
    /// </summary>
    private static Geometry Arc(double cx, double cy, double r, double startDeg, double sweepDeg)
    {
        Point At(double deg) => new(cx + r * Math.Sin(deg * Math.PI / 180), cy - r * Math.Cos(deg * Math.PI / 180));
        if (sweepDeg >= 359.99) return new EllipseGeometry(new Point(cx, cy), r, r);   // a full ring has no path to draw
        var fig = new PathFigure { StartPoint = At(startDeg), IsClosed = false };
        // isLargeArc is set above 180° so the segment takes the long way around; the segment is
        // stroked.
        fig.Segments.Add(new ArcSegment(At(startDeg + sweepDeg), new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true));
        // A frozen geometry is immutable and can be shared across threads.
        var g = new PathGeometry(new[] { fig }); g.Freeze(); return g;
    }
    /// <summary>
    /// Unlike the arcs, the legend always lists all four states, zeros included.
    /// </summary>
    public IReadOnlyList<HomeLegend> Legend => new HomeLegend[] {
        new(L.Instance["Present"], A("present").ToString("#,0", CultureInfo.InvariantCulture), ReportText.Brush("#12968F")),
        new(L.Instance["Late"], A("late").ToString("#,0", CultureInfo.InvariantCulture), ReportText.Brush("#FBBF24")),
        new(L.Instance["Leave"], A("leave").ToString("#,0", CultureInfo.InvariantCulture), ReportText.Brush("#38BDF8")),
        new(L.Instance["Absent"], A("absent").ToString("#,0", CultureInfo.InvariantCulture), ReportText.Brush("#EF4444"))
    };
    /// <summary>
    /// Shows submitted registers out of those due so far, adds the later-today count only when it
    /// is nonzero, and ends with the note on how the rate is computed.
    /// </summary>
    public string RegistersLine => HasAttendance
        ? L.T(":done of :due registers due so far submitted", ("done", A("submitted")), ("due", A("due"))) + (A("upcoming") > 0 ? " · " + L.T(":n later today", ("n", A("upcoming"))) : "") + " · " + L.Instance["% is over marked students only"] : "";
    /// <summary>
    /// Each row is scaled against the largest row, floored at 1.
    /// </summary>
    public IReadOnlyList<HomeStrengthRow> Strength => B?.Strength is { } s ? s.Rows.Select(r => new HomeStrengthRow(r, Math.Max(1, s.Max))).ToList() : new List<HomeStrengthRow>();
    /// <summary>
    /// Boys are derived as the total minus girls.
    /// </summary>
    public string StrengthLine => B?.Strength is { } s ? L.T(":total enrolled · :girls girls · :boys boys", ("total", s.Total.ToString("#,0", CultureInfo.InvariantCulture)), ("girls", s.Girls.ToString("#,0", CultureInfo.InvariantCulture)), ("boys", (s.Total - s.Girls).ToString("#,0", CultureInfo.InvariantCulture))) : "";
    public IReadOnlyList<HomeActivity> Activity => B?.Activity.Select(e => new HomeActivity(e)).ToList() ?? new();
    public bool HasSync => Home?.Sync is not null;
    /// <summary>The raw state — the UI branches on this, never on its translation.</summary>
    public string SyncState => Home?.Sync?.State ?? "";
    /// <summary>
    /// Any state other than the three listed, including empty, reads as "Not connected yet".
    /// </summary>
    public string SyncStateText => L.Instance[SyncState switch { "up_to_date" => "Up to date", "retrying" => "Retrying", "pending" => "Waiting to send", _ => "Not connected yet" }];
    public string SyncAdvice => Home?.Sync?.Advice is { } a ? L.Instance[a] : "";
    /// <summary>
    /// The last-success text is inserted as received, and only when present.
    /// </summary>
    public string SyncLine => Home?.Sync is { } s ? L.T(":n changes waiting", ("n", s.Pending.ToString("#,0", CultureInfo.InvariantCulture))) + (s.LastSuccessAt is { } e ? " · " + L.T("last sent :time", ("time", e)) : "") : "";

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            // If this throws, the Duty fetch is skipped and the previous Home stays. Home is set
            // before Duty is fetched, so the page refreshes once for each.
            Home = await _api.HomeAsync();
            // A failure here leaves the other tiles up; only the duty line goes quiet.
            try { Duty = await _api.MyAttendanceAsync(); } catch (ApiException) { Duty = null; }
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    // Checks the user in, or out once checked in; the server words the result, then the day is read again.
    [RelayCommand] private async Task CheckAsync()
    {
        Error = null;
        try
        {
            // The server's wording is stored before the day is reread; if the reread fails, the
            // notice stays and Error is set.
            var r = await _api.CheckInOutAsync();
            DutyNotice = L.Error(r.Message, r.Template, r.Args);
            Duty = await _api.MyAttendanceAsync();
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    // An attention item is taken to where it is settled: a student or exam opens directly, anything else opens
    // its page when the user's navigation has it.
    [RelayCommand] private async Task OpenAlertAsync(HomeAlert alert)
    {
        var a = alert.A;
        // Routes here open a view model directly. An exam or student route without a RouteId falls
        // through to the key map below, finds no match and does nothing.
        switch (a.Route)
        {
            case "app.reports.defaulters":
                await Shell.ShowAsync(_services.GetRequiredService<DefaultersViewModel>());
                return;
            case "app.exams.show" when a.RouteId is not null:
                var exam = _services.GetRequiredService<ExamDetailViewModel>(); exam.ExamId = a.RouteId;
                await Shell.ShowAsync(exam);
                return;
            case "app.students.show" when a.RouteId is not null:
                await OpenStudentAsync(a.RouteId);
                return;
            case "app.reports.collection":
                // The collection report is opened through FigureAsync on today's period.
                await FigureAsync("today");
                return;
            case "app.reports.challans":
                await Shell.ShowAsync(_services.GetRequiredService<ChallansReportViewModel>());
                return;
        }
        var key = a.Route switch
        {
            "app.attendance.today" => "attendance-today",
            "app.attendance.corrections" => "corrections",
            "app.accounts.budget" => "budget",
            "app.cashier" => "drawer",
            "app.exams" => "exams",
            "app.timetable" => "timetable",
            "app.students" => "students",
            "app.fees.monthly" => "monthly",
            "app.bank" => "bank",
            "app.fees.concessions" => "concessions",
            "app.setup" => "setup",
            "app.attendance.leave" => "leave",
            "app.staff.attendance" => "staff-attendance",
            "app.staff.leave" => "staff-leave",
            "app.payroll" => "payroll",
            "app.online" => "online",
            _ => null,
        };
        // The page opens only if its key is in the shell's navigation; otherwise the click does
        // nothing.
        if (key is not null && Shell.Nav.SelectMany(s => s.Items).Any(i => i.Key == key)) await Shell.OpenAsync(key);
    }

    /// <summary>
    /// Activity entries without a student id do nothing.
    /// </summary>
    [RelayCommand] private Task OpenActivityAsync(HomeActivity e) => e.E.StudentId is { } id ? OpenStudentAsync(id) : Task.CompletedTask;
    private async Task OpenStudentAsync(string id)
    {
        var vm = _services.GetRequiredService<StudentViewModel>();
        // StudentId is assigned before the view model is handed to the shell.
        vm.StudentId = id;
        await Shell.ShowAsync(vm);
    }

    [RelayCommand] private Task CounterAsync() => Shell.OpenCounterAsync();
    [RelayCommand] private Task MyDayAsync() => Shell.OpenAsync("today");
    [RelayCommand] private Task AdmitAsync() => Shell.ShowAsync(_services.GetRequiredService<AdmissionFormViewModel>());
    [RelayCommand] private Task StudentsAsync() => Shell.OpenAsync("students");
    [RelayCommand] private Task ReportsAsync() => Shell.OpenAsync("reports");
    [RelayCommand] private Task SetupAsync() => Shell.OpenAsync("setup");
    [RelayCommand] private Task AttendanceAsync() => Shell.OpenAsync("attendance-today");
    // A financial figure opens the report it was computed from.
    [RelayCommand] private async Task FigureAsync(string which)
    {
        // Only "dues" opens the dues report; every other value opens the collection report and is
        // passed on as the period name.
        if (which == "dues")
        {
            // The dues report opens on this month.
            var month = _services.GetRequiredService<DuesReportViewModel>();
            month.UsePeriod("this_month", null, null);
            await Shell.ShowAsync(month);
            return;
        }
        var vm = _services.GetRequiredService<CollectionReportViewModel>();
        // The trend opens on exactly the days it shows.
        if (which == "trend" && B?.Trend is { Points.Count: > 0 } t)
            vm.UsePeriod("custom", t.Points[0].Date, t.Points[^1].Date);
        else vm.UsePeriod(which, null, null);
        await Shell.ShowAsync(vm);
    }
}
