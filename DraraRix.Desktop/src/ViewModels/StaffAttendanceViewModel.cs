/*
 * Runs one attendance page in three modes chosen by the Mode string: a daily sheet for marking
 * staff, a month grid for the payroll register, and the biometric machines. ShowDayAsync,
 * ShowMonthAsync and ShowBiometricAsync each set the state first, then run that mode's loader,
 * then refresh the header. The day and month loaders fetch through the API and rebuild their
 * observable collections. Most of the displayed values are plain getters, so the loaders raise
 * their change notifications by name afterwards. The write and print commands share the Busy flag
 * so they cannot overlap, and they report ApiException text through Error.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Teacher / staff attendance — everything under one icon, in three modes:
/// a daily register (mark present / half day / absent / leave), the month grid that
/// feeds payroll, and the biometric machines that send the punches (fingerprint, face).
/// "Present" is recorded on its own — a check-in after the grace time is saved as late.
/// </summary>
public sealed partial class StaffAttendanceViewModel : ObservableObject, IPage
{
    /// <summary>
    /// Shared brushes for month-grid cells; Clear serves both blank future days and statuses that
    /// have no tint of their own.
    /// </summary>
    private static readonly Brush Clear = Brushes.Transparent;
    /// <summary>
    /// Off-day cells get this muted background and ink, and amber marks past working days that
    /// nobody marked.
    /// </summary>
    private static readonly Brush OffBg = StaffSheetRow.Brush("#F7F8FB");
    private static readonly Brush Ink300 = StaffSheetRow.Brush("#CBD2DD");
    private static readonly Brush Amber500 = StaffSheetRow.Brush("#F59E0B");

    private readonly DraraRixApi _api;
    private readonly DocumentPrinter _printer;

    /// <summary>
    /// Starts in day mode on today, with Month set to the first of the current month. The policy
    /// text fields stay empty until the first LoadDayAsync fills them.
    /// </summary>
    public StaffAttendanceViewModel(DraraRixApi api, DocumentPrinter printer)
    {
        _api = api;
        _printer = printer;
        Mode = "day";
        Date = DateOnly.FromDateTime(AttendanceFormat.Now);
        Rows = [];
        StartsAt = "";
        GraceMinutes = "";
        LatesPerDay = "";
        PaidLeaveDays = "";
        // Month must stay on the first of a month: LoadMonthAsync reaches each day as
        // Month.AddDays(day - 1), and month navigation only adds whole months to it.
        Month = new DateOnly(AttendanceFormat.Now.Year, AttendanceFormat.Now.Month, 1);
        MonthRows = [];
        DayHeads = [];
    }

    // ------------------------------------------------------------- header

    public string Key => "staff-attendance";

    /// <summary>
    /// Mode holds "day", "month" or "biometric"; the header getters and LoadAsync treat any other
    /// value as day.
    /// </summary>
    [ObservableProperty]
    public partial string Mode { get; set; }

    [ObservableProperty]
    public partial string? Error { get; set; }

    [ObservableProperty]
    public partial string? Status { get; set; }

    [ObservableProperty]
    public partial bool Busy { get; set; }

    /// <summary>
    /// Title, Subtitle and Actions are computed getters that read Mode, so a mode change has to
    /// announce them by hand.
    /// </summary>
    partial void OnModeChanged(string value) => Changed(nameof(Title), nameof(Subtitle), nameof(Actions));

    public string Title => Mode == "month"
        ? "Staff attendance register"
        : Mode == "biometric" ? "Biometric machines" : "Staff attendance";

    /// <summary>
    /// In month mode this stays empty until MonthData loads. In day mode it is the long date plus
    /// the off-day reason when the day is not a working day.
    /// </summary>
    public string Subtitle => Mode == "month"
        ? MonthData is null ? ""
            : MonthName(Month, "MMMM yyyy") + (MonthData.Locked ? " · " + L.Instance.Get("payroll approved, closed") : "")
        : Mode == "biometric"
        ? "Fingerprint / face machines send punches here; the first is the check-in, the last the check-out"
        : Date.ToString("dddd, d MMMM yyyy", L.Instance.Culture)
            + (Day?.Off is { } off ? " · " + L.Instance.Get(off) : "");

    /// <summary>
    /// A fresh list with new commands is built on each read. In day mode the month action opens the
    /// month that contains the shown Date, not the current month.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => Mode == "month"
        ? [new PageAction("Daily sheet", "arrow-left", new AsyncRelayCommand(() => ShowDayAsync()), false),
           new PageAction("Print register", "printer", PrintCommand, false)]
        : Mode == "biometric"
        ? [new PageAction("Staff attendance", "clock-user", new AsyncRelayCommand(() => ShowDayAsync()), false)]
        : [new PageAction("Monthly register", "calendar-dots",
              new AsyncRelayCommand(() => ShowMonthAsync(new DateOnly(Date.Year, Date.Month, 1))), false),
           new PageAction("Biometric machines", "fingerprint",
              new AsyncRelayCommand(ShowBiometricAsync), false)];

    // ====================================================== the daily sheet

    public ObservableCollection<StaffSheetRow> Rows { get; }

    /// <summary>
    /// Every "today" comparison in the page goes through this single source.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(AttendanceFormat.Now);

    public bool IsToday => Date == Today;

    /// <summary>The day picked from the calendar.</summary>
    public DateTime? PickedDate
    {
        get => Date.ToDateTime(TimeOnly.MinValue);
        set
        {
            // Null, the day already shown and any future day are ignored. The load is started
            // without awaiting it because a property setter cannot be async; LoadDayAsync reports
            // API failures through Error itself.
            if (value is { } d && DateOnly.FromDateTime(d) != Date
                && DateOnly.FromDateTime(d) <= Today)
            {
                _ = ShowDayAsync(DateOnly.FromDateTime(d));
            }
        }
    }

    /// <summary>Nothing after today.</summary>
    public DateTime MaxDate => Today.ToDateTime(TimeOnly.MinValue);

    /// <summary>
    /// The flags below all read Day. Before the first load, or after a failed first load, Day is
    /// null, so the sheet is neither off, shown, locked nor editable.
    /// </summary>
    public bool IsOff => Day?.Off is not null;
    public bool HasSheet => Day is not null && Day.Off is null;
    public bool Locked => Day?.Locked ?? false;
    /// <summary>
    /// Editable needs a loaded working day that is not locked and is not after today. A future day
    /// reached with NextDay still loads but stays read-only.
    /// </summary>
    public bool Editable => Day is { Off: null, Locked: false } && Date <= Today;

    /// <summary>
    /// With no Day the reason is looked up from an empty key.
    /// </summary>
    public string OffText => L.T("Not a working day — :reason",
        ("reason", L.Instance.Get(Day?.Off ?? "")));

    public string LockedText => L.T(
        ":month payroll is approved, so this month's staff attendance can no longer change.",
        ("month", Date.ToString("MMMM yyyy", L.Instance.Culture)));

    // --- the counts across the row ---

    public string OnDuty => (Day?.Counts.In ?? 0).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The "of" figure counts the staff returned for the day, whatever their marks.
    /// </summary>
    public string OnDutyOf => " / " + (Day?.Staff.Count ?? 0).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The pattern binds n only when Unmarked is above zero. A null Day or zero unmarked both fall
    /// through to "Everyone is marked".
    /// </summary>
    public string OnDutySub => Day?.Counts.Unmarked is > 0 and var n
        ? L.T(":n not marked yet", ("n", n))
        : L.Instance.Get("Everyone is marked");

    public string LateCount => (Day?.Counts.Late ?? 0).ToString(CultureInfo.InvariantCulture);
    public string AbsentCount => (Day?.Counts.Absent ?? 0).ToString(CultureInfo.InvariantCulture);
    public string LeaveCount => (Day?.Counts.Leave ?? 0).ToString(CultureInfo.InvariantCulture);

    /// <summary>The starting time plus the grace — a check-in after this counts as late.</summary>
    public string LateAfter
    {
        get
        {
            // An absent policy or a start time that does not parse gives an empty string, so
            // LateAfterText and SaveHint then show no time.
            StaffPolicy? p = Day?.Policy;
            if (p is null || !TimeOnly.TryParse(p.StartsAt, CultureInfo.InvariantCulture, out TimeOnly start))
            {
                return "";
            }

            // For example, a start of "08:00" with 10 grace minutes gives 08:10, then the 12-hour
            // form. TimeOnly.AddMinutes wraps past midnight instead of overflowing.
            return AttendanceFormat.ClockAmPm(
                start.AddMinutes(p.GraceMinutes).ToString("HH:mm", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The time is wrapped in left-to-right marks under Urdu so its digits keep their order.
    /// </summary>
    public string LateAfterText => L.T("after :time", ("time", Ltr(LateAfter)));

    // --- quick actions ---

    public bool CanRest => Editable && Day?.Counts.Unmarked > 0;

    /// <summary>
    /// n is the server's unmarked count, the same number that enables CanRest.
    /// </summary>
    public string RestText => L.T(
        "Mark the other :n present", ("n", Day?.Counts.Unmarked ?? 0));

    /// <summary>
    /// A working, unlocked, non-future day with no staff still cannot be saved.
    /// </summary>
    public bool CanSave => Editable && Rows.Count > 0;

    public string SaveHint => L.T(
        "“Present” with a check-in after :time is saved as late. Times are 24-hour.",
        ("time", Ltr(LateAfter)));

    /// <summary>
    /// Off days show OffText instead, so the empty-staff message appears only on a loaded working
    /// day.
    /// </summary>
    public bool NoStaff => Day is { Off: null } && Rows.Count == 0;
    public string NoStaffText => L.T("No staff on this day. Add staff in the :link.",
        ("link", L.Instance.Get("staff directory")));

    /// <summary>Times are always LTR — otherwise the colon and AM flip under Urdu.</summary>
    private static string Ltr(string s) => L.Instance.IsUrdu ? "\u200E" + s + "\u200E" : s;

    // --- the policy side card ---

    public bool CanPolicy => Day?.CanPolicy ?? false;
    /// <summary>
    /// ReadPolicy and CanPolicy are both false before a day loads; ReadPolicy is true only when the
    /// loaded day forbids editing the policy.
    /// </summary>
    public bool ReadPolicy => Day is { CanPolicy: false };

    public string PolicyStarts => Day?.Policy is { } p
        ? AttendanceFormat.ClockAmPm(p.StartsAt) + " + " + L.T(":n min", ("n", p.GraceMinutes))
        : "";

    /// <summary>
    /// A LatesPerDay of zero or less reads as "none", meaning lates cost nothing.
    /// </summary>
    public string PolicyLates => Day?.Policy is { } p && p.LatesPerDay > 0
        ? p.LatesPerDay.ToString(CultureInfo.InvariantCulture)
        : L.Instance.Get("none");

    /// <summary>
    /// With no Day the whole chain is null and the count falls back to 0.
    /// </summary>
    public string PolicyLeave => L.T(":n days", ("n", Day?.Policy.PaidLeaveDays ?? 0));

    /// <summary>
    /// When lates are switched off, the literal "N" fills the lates slot instead of a zero.
    /// </summary>
    public string HowText => Day?.Policy is { } p
        ? L.T(
            "When a month's payroll draft is prepared or refreshed, each payslip's unpaid days come "
            + "from these marks: absent and unpaid leave cost a day, a half day half, every :lates "
            + "lates a day, and paid leave beyond :leave days a year a day. Days nobody marked "
            + "cost nothing. Unpaid days typed on the payslip by hand always win.",
            ("lates", p.LatesPerDay > 0 ? p.LatesPerDay.ToString(CultureInfo.InvariantCulture) : "N"),
            ("leave", p.PaidLeaveDays))
        : "";

    /// <summary>
    /// Setting Date alone does not reload anything; ShowDayAsync sets it and then loads.
    /// </summary>
    [ObservableProperty]
    public partial DateOnly Date { get; set; }

    [ObservableProperty]
    public partial StaffAttendanceDay? Day { get; set; }

    /// <summary>
    /// The policy fields are strings so the text boxes can hold partial input; SavePolicyAsync
    /// parses them, and LoadDayAsync overwrites them with the server's values.
    /// </summary>
    [ObservableProperty]
    public partial string StartsAt { get; set; }

    [ObservableProperty]
    public partial string GraceMinutes { get; set; }

    [ObservableProperty]
    public partial string LatesPerDay { get; set; }

    [ObservableProperty]
    public partial string PaidLeaveDays { get; set; }

    /// <summary>
    /// Neither step checks the bounds; a step past today loads a read-only sheet because Editable
    /// tests Date.
    /// </summary>
    [RelayCommand]
    private Task PrevDayAsync() => ShowDayAsync(Date.AddDays(-1));

    [RelayCommand]
    private Task NextDayAsync() => ShowDayAsync(Date.AddDays(1));

    [RelayCommand]
    private Task TodayAsync() => ShowDayAsync();

    /// <summary>Show a day — today when none is given.</summary>
    public async Task ShowDayAsync(DateOnly? date = null)
    {
        // The old save message is cleared so it does not carry over to another day. Mode is set
        // before the load, and the header is raised again afterwards because Subtitle also depends
        // on the loaded Day.
        Status = null;
        Date = date ?? Today;
        Mode = "day";
        await LoadDayAsync();
        Changed(nameof(Title), nameof(Subtitle), nameof(Actions));
    }

    /// <summary>
    /// Fetches the day, rebuilds the rows, copies the policy into the edit fields, then notifies
    /// every derived value, including after a failure.
    /// </summary>
    private async Task LoadDayAsync()
    {
        Error = null;
        try
        {
            StaffAttendanceDay day = await _api.StaffAttendanceDayAsync(Date);
            Day = day;
            // Read only after Day is assigned, because Editable depends on it. Each row is built
            // with this one flag.
            bool canEdit = Editable;

            // The rows are cleared only once the fetch has succeeded, so a failed load leaves the
            // previous Day and rows in place beside the Error.
            Rows.Clear();

            foreach (StaffDayRow s in day.Staff)
            {
                Rows.Add(new StaffSheetRow(s, day.Statuses, canEdit));
            }

            // The policy — when staff are due, the grace, the number of lates that cost a
            // day, and how much paid leave a year is.
            (StartsAt, GraceMinutes, LatesPerDay, PaidLeaveDays) = (
                day.Policy.StartsAt,
                day.Policy.GraceMinutes.ToString(CultureInfo.InvariantCulture),
                day.Policy.LatesPerDay.ToString(CultureInfo.InvariantCulture),
                day.Policy.PaidLeaveDays.ToString(CultureInfo.InvariantCulture));
        }
        catch (ApiException ex)
        {
            // Only ApiException is turned into on-page text; anything else propagates to the
            // caller.
            Error = ApiErrorText.Text(ex);
        }

        // These are plain getters over Day and Rows, so each one is raised explicitly.
        Changed(nameof(Subtitle), nameof(IsToday), nameof(PickedDate), nameof(IsOff),
            nameof(HasSheet), nameof(Locked), nameof(Editable), nameof(OffText),
            nameof(LockedText), nameof(OnDuty), nameof(OnDutyOf), nameof(OnDutySub),
            nameof(LateCount), nameof(AbsentCount), nameof(LeaveCount),
            nameof(LateAfter), nameof(LateAfterText), nameof(CanRest), nameof(RestText),
            nameof(CanSave), nameof(SaveHint), nameof(NoStaff),
            nameof(CanPolicy), nameof(ReadPolicy), nameof(PolicyStarts), nameof(PolicyLates),
            nameof(PolicyLeave), nameof(HowText));
    }

    /// <summary>"Mark the other :n present" — fill the unmarked with present, keep the rest.</summary>
    [RelayCommand]
    public async Task RestPresentAsync()
    {
        // Re-checked here because commands can run even when the buttons should be disabled, and a
        // second tap during a request is dropped.
        if (!CanRest || Busy)
        {
            return;
        }

        Busy = true;
        Error = null;
        try
        {
            StaffMarksSaved done = await _api.MarkRestPresentAsync(Date);
            // The sheet is reloaded before Status is set. LoadDayAsync clears Error but not
            // Status, so the message survives the reload and sits beside fresh counts.
            await LoadDayAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Save the policy — it decides what a payslip's attendance line takes off.</summary>
    [RelayCommand]
    private async Task SavePolicyAsync()
    {
        // Unlike the sheet actions, there is no Editable or CanPolicy check here, so whether the
        // policy may change is left to the server.
        if (Busy)
        {
            return;
        }

        Error = null;
        // The numbers are parsed with the current culture and checking stops at the first field
        // that fails. StartsAt is not checked here; it is only trimmed before sending.
        if (!int.TryParse(GraceMinutes, out int grace)
            || !int.TryParse(LatesPerDay, out int lates)
            || !int.TryParse(PaidLeaveDays, out int leave))
        {
            Error = L.Instance.Get("Enter whole numbers for the grace minutes, lates and leave days.");
            return;
        }

        // Busy is set only after validation, so rejected input never leaves the page blocked.
        Busy = true;
        try
        {
            ServerMessage done = await _api.SaveStaffPolicyAsync(
                new StaffPolicy(StartsAt.Trim(), grace, lates, leave));
            await LoadDayAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    // ====================================================== the month grid

    [ObservableProperty]
    public partial DateOnly Month { get; set; }

    /// <summary>
    /// Assigned only after the day heads and rows are built, so everything bound to it sees the
    /// grid complete.
    /// </summary>
    [ObservableProperty]
    public partial StaffAttendanceMonth? MonthData { get; set; }

    public ObservableCollection<StaffMonthRow> MonthRows { get; }
    public ObservableCollection<StaffDayHead> DayHeads { get; }

    private static string MonthName(DateOnly m, string pattern)
        => m.ToString(pattern, L.Instance.Culture);

    public string PrevMonthText => MonthName(Month.AddMonths(-1), "MMM");
    public string MonthText => MonthName(Month, "MMMM yyyy");
    public string NextMonthText => MonthName(Month.AddMonths(1), "MMM");

    /// <summary>
    /// Navigation stops at the current month. When today falls in month M, moving on from M-1 is
    /// allowed but moving on from M is not.
    /// </summary>
    public bool HasNextMonth => Month.AddMonths(1) <= new DateOnly(Today.Year, Today.Month, 1);

    /// <summary>
    /// Each person's Unpaid string is parsed with the invariant culture, and a value that does not
    /// parse counts as 0.
    /// </summary>
    public string UnpaidTotal => MonthData is null ? "0"
        : TrimDays(MonthData.Summary.Values.Sum(x => decimal.TryParse(x.Unpaid,
            NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : 0m));

    /// <summary>
    /// Rounds to one decimal with .NET's default to-even rounding and drops a trailing zero. For
    /// example, 1.5 + 2.25 = 3.75 becomes "3.8", and 3.0 becomes "3".
    /// </summary>
    private static string TrimDays(decimal d)
        => Math.Round(d, 1).ToString("0.#", CultureInfo.InvariantCulture);

    public string UnpaidSub => L.T(
        "across :n staff · goes to the payroll draft", ("n", MonthData?.Staff.Count ?? 0));
    /// <summary>
    /// For example, a 30-day month with 5 off days shows 25.
    /// </summary>
    public string WorkingDays => MonthData is null ? ""
        : (MonthData.DaysInMonth - MonthData.Off.Count).ToString(CultureInfo.InvariantCulture);
    public string OffSub => L.T(":n Sundays and holidays", ("n", MonthData?.Off.Count ?? 0));

    /// <summary>Days nobody marked, across all staff in the month.</summary>
    public int UnmarkedTotal => MonthData?.Summary.Values.Sum(x => x.Unmarked) ?? 0;

    public string UnmarkedText => UnmarkedTotal.ToString(CultureInfo.InvariantCulture);
    public bool HasUnmarked => UnmarkedTotal > 0;

    /// <summary>
    /// True only for a loaded month that has no staff rows, not while loading or after a failed
    /// first load.
    /// </summary>
    public bool NoMonthStaff => MonthData is not null && MonthRows.Count == 0;

    /// <summary>
    /// The second sentence changes with the policy: lates either cost a day every N, or cost
    /// nothing when LatesPerDay is zero or less.
    /// </summary>
    public string Legend => MonthData?.Policy is { } p
        ? L.Instance.Get("P present · L late · H half day · A absent · CL paid leave · UL unpaid leave · – not marked.")
            + " "
            + (p.LatesPerDay > 0
                ? L.T("Every :n lates cost a day; paid leave beyond :days days a year is unpaid.",
                    ("n", p.LatesPerDay), ("days", p.PaidLeaveDays))
                : L.T("Lates cost nothing; paid leave beyond :days days a year is unpaid.",
                    ("days", p.PaidLeaveDays)))
        : "";

    /// <summary>The grid sizes itself so the unpaid column always shows.</summary>
    public double GridWidth => 150 + (MonthData?.DaysInMonth ?? 31) * 21 + 160 + 140;

    /// <summary>
    /// The caller must pass the first of a month; see the constructor note on Month.
    /// </summary>
    public async Task ShowMonthAsync(DateOnly month)
    {
        Status = null;
        Month = month;
        Mode = "month";
        await LoadMonthAsync();
        Changed(nameof(Title), nameof(Subtitle), nameof(Actions));
    }

    private async Task LoadMonthAsync()
    {
        Error = null;
        try
        {
            // The server is asked for the month as "yyyy-MM"; the day keys it returns are ISO
            // dates for Off and unpadded day numbers for Grid.
            StaffAttendanceMonth data = await _api.StaffAttendanceMonthAsync(Month.ToString("yyyy-MM", CultureInfo.InvariantCulture));
            // Clearing waits until the fetch has succeeded, so on failure the old grid stays as it
            // was.
            DayHeads.Clear();
            MonthRows.Clear();

            // Captured once so that every cell is judged against the same date.
            DateOnly today = Today;
            for (int day = 1; day <= data.DaysInMonth; day++)
            {
                DateOnly date = Month.AddDays(day - 1);
                bool off = data.Off.TryGetValue(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    out string? reason);
                // The weekday letter comes from the invariant culture's short day name, and a
                // day-off header carries the localized reason.
                DayHeads.Add(new StaffDayHead(
                    day.ToString(CultureInfo.InvariantCulture),
                    date.ToString("ddd", CultureInfo.InvariantCulture)[..1],
                    off,
                    off ? L.Instance.Get(reason!) : null));
            }

            foreach (StaffRef s in data.Staff)
            {
                // A missing line leaves null, so that person's working days become "not marked" up
                // to today and blank after it.
                data.Grid.TryGetValue(s.Id, out IReadOnlyDictionary<string, string>? line);
                var months = new List<StaffDayCell>();
                for (int day = 1; day <= data.DaysInMonth; day++)
                {
                    DateOnly date = Month.AddDays(day - 1);
                    string iso = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                    // An off day wins over any code that was recorded for that date, and it is not
                    // clickable.
                    if (data.Off.TryGetValue(iso, out string? reason))
                    {
                        months.Add(new StaffDayCell("·", OffBg, Ink300, L.Instance.Get(reason), date, false));
                        continue;
                    }

                    // Grid lines are keyed by the day number without padding, such as "7" rather
                    // than "07".
                    string? code = line?.GetValueOrDefault(day.ToString(CultureInfo.InvariantCulture));
                    if (code is not null)
                    {
                        // The label comes from the server's code map and falls back to the raw
                        // code when the code is not in the map.
                        months.Add(new StaffDayCell(
                            data.Codes.GetValueOrDefault(code, code), CellBg(code), CellFg(code), null, date, true));
                    }
                    else if (date <= today)
                    {
                        // Past or today and nobody marked the day — it is still owed.
                        months.Add(new StaffDayCell("–", Clear, Amber500, L.Instance.Get("Not marked"), date, true));
                    }
                    else
                    {
                        // Future days stay empty and cannot be opened.
                        months.Add(new StaffDayCell("", Clear, Clear, null, date, false));
                    }
                }

                // Without a summary the person still gets a row of cells, but every count column
                // is left empty.
                if (data.Summary.TryGetValue(s.Id, out StaffPersonMonth? sum) && sum is not null)
                {
                    IReadOnlyDictionary<string, int> c = sum.Counts;
                    decimal unpaid = decimal.TryParse(sum.Unpaid, NumberStyles.Number,
                        CultureInfo.InvariantCulture, out decimal u) ? u : 0m;

                    // Present always shows a number, even 0, while the other counts are blank at
                    // zero. The leave column adds paid and unpaid leave together, and the row is
                    // highlighted only when unpaid days are above zero.
                    MonthRows.Add(new StaffMonthRow(s.FullName, s.Designation, months,
                        c.GetValueOrDefault("present").ToString(CultureInfo.InvariantCulture),
                        NumberOrDash(c.GetValueOrDefault("late")),
                        NumberOrDash(c.GetValueOrDefault("half_day")),
                        NumberOrDash(c.GetValueOrDefault("absent")),
                        NumberOrDash(c.GetValueOrDefault("leave") + c.GetValueOrDefault("unpaid_leave")),
                        L.T(":n paid leave left this year", ("n", sum.LeaveLeft)),
                        sum.Unpaid,
                        unpaid > 0,
                        sum.Why.Count == 0 ? "" : Ltr(string.Join(" · ", sum.Why))));
                }
                else
                {
                    MonthRows.Add(new StaffMonthRow(s.FullName, s.Designation, months,
                        "", "", "", "", "", "", "", false, ""));
                }
            }

            // Set only on success, after the collections are rebuilt.
            MonthData = data;
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }

        // The month's derived values are plain getters, so each is raised explicitly, including
        // after a failure.
        Changed(nameof(Subtitle), nameof(PrevMonthText), nameof(MonthText), nameof(NextMonthText),
            nameof(HasNextMonth), nameof(UnpaidTotal), nameof(UnpaidSub), nameof(WorkingDays), nameof(OffSub),
            nameof(UnmarkedText), nameof(HasUnmarked), nameof(NoMonthStaff), nameof(Legend), nameof(GridWidth));
    }

    /// <summary>
    /// Zero gives an empty string, so the empty counts leave the grid quiet.
    /// </summary>
    internal static string NumberOrDash(int n) => n == 0 ? "" : n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Present and any code not listed get no background; paid and unpaid leave share one tint.
    /// </summary>
    private static Brush CellBg(string st) => st switch
    {
        "late" => StaffSheetRow.Brush("#FFFBEB"),
        "half_day" => StaffSheetRow.Brush("#FEF3C7"),
        "absent" => StaffSheetRow.Brush("#FEF2F2"),
        "leave" => StaffSheetRow.Brush("#F2F6FA"),
        "unpaid_leave" => StaffSheetRow.Brush("#F2F6FA"),
        _ => Clear,
    };

    /// <summary>
    /// unpaid_leave and any code not listed fall to the default dark ink.
    /// </summary>
    private static Brush CellFg(string st) => st switch
    {
        "present" => StaffSheetRow.Brush("#0F6260"),
        "late" => StaffSheetRow.Brush("#B45309"),
        "half_day" => StaffSheetRow.Brush("#92400E"),
        "absent" => StaffSheetRow.Brush("#B91C1C"),
        "leave" => StaffSheetRow.Brush("#1A3F63"),
        _ => StaffSheetRow.Brush("#123350"),
    };

    /// <summary>Open a day from the month grid.</summary>
    [RelayCommand]
    private Task OpenCellAsync(StaffDayCell? cell)
        => cell is null || !cell.Clickable ? Task.CompletedTask : ShowDayAsync(cell.Date);

    /// <summary>Save the sheet — absent / half day / leave / unpaid leave land on the register here.</summary>
    [RelayCommand]
    public async Task SaveAsync()
    {
        // Guarded like the other writes: nothing is sent unless the sheet can be saved and no
        // request is running.
        if (!CanSave || Busy)
        {
            return;
        }

        Busy = true;
        Error = null;
        try
        {
            // Every row is sent, not just the changed ones. Each staff id must appear once,
            // because ToDictionary throws on a repeated key and only ApiException is caught below.
            Dictionary<string, StaffMarkInput> marks = Rows.ToDictionary(r => r.Row.Id, r => r.Input());
            StaffMarksSaved done = await _api.MarkStaffAttendanceAsync(Date, marks);
            await LoadDayAsync();
            Status = L.Error(done.Message, done.Template, done.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    // ====================================================== printing

    /// <summary>The register last printed.</summary>
    public FrozenDocument? Printed { get; private set; }

    /// <summary>
    /// The command drops the window that PrintRegisterAsync returns.
    /// </summary>
    [RelayCommand]
    private Task PrintAsync() => PrintRegisterAsync();

    /// <summary>Print the month's register and open it in a document window.</summary>
    public async Task<DocumentWindow?> PrintRegisterAsync()
    {
        // Returns null when busy or on an API error. It always prints the register for Month,
        // whatever day is showing.
        if (Busy)
        {
            return null;
        }

        Busy = true;
        Error = null;
        try
        {
            FrozenDocument doc = await _api.PrintStaffAttendanceAsync(
                Month.ToString("yyyy-MM", CultureInfo.InvariantCulture));
            // Kept so the last printed register can be reached after the window opens.
            Printed = doc;
            // The finally block runs only after the window has opened, so Busy covers both the
            // print and the open.
            return await DocumentWindow.OpenAsync(Application.Current.MainWindow, _printer, Printed.Id);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
            return null;
        }
        finally
        {
            Busy = false;
        }
    }

    // ====================================================== navigation

    [RelayCommand]
    private Task PrevMonthAsync() => ShowMonthAsync(Month.AddMonths(-1));

    /// <summary>
    /// Does not check HasNextMonth itself.
    /// </summary>
    [RelayCommand]
    private Task NextMonthAsync() => ShowMonthAsync(Month.AddMonths(1));

    /// <summary>
    /// The biometric view model is created on first use and reloaded each time this mode opens.
    /// </summary>
    public async Task ShowBiometricAsync()
    {
        Status = null;
        Mode = "biometric";
        await Biometric.LoadAsync();
        Changed(nameof(Title), nameof(Subtitle), nameof(Actions));
    }

    /// <summary>The biometric machines page.</summary>
    public BiometricViewModel Biometric => field ??= new BiometricViewModel(_api);

    /// <summary>
    /// Reloads whichever mode is showing, keeping the current Date or Month, then refreshes the
    /// header.
    /// </summary>
    public async Task LoadAsync()
    {
        switch (Mode)
        {
            case "month":
                await LoadMonthAsync();
                break;
            case "biometric":
                await Biometric.LoadAsync();
                break;
            default:
                await LoadDayAsync();
                break;
        }

        Changed(nameof(Title), nameof(Subtitle), nameof(Actions));
    }

    /// <summary>
    /// Raises a change for each name given, in order.
    /// </summary>
    private void Changed(params string[] names)
    {
        foreach (string n in names)
        {
            OnPropertyChanged(n);
        }
    }

}
