/*
 * Builds the attendance page for one chosen day. LoadAsync asks the API for a day report, passing
 * 23:59 of the previous day when Day is "yesterday" and null otherwise. It then rebuilds the three
 * row collections from the result and only after that sets Report. Setting Report raises change
 * notifications for every headline figure and text derived from it. The row classes are read-only
 * wrappers that format a period, a daily register, a section summary or an absentee for display.
 * PickAsync changes Day and reloads, and an ApiException becomes the Error text.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One non-submitted period / daily register, as a row.</summary>
public sealed class AttendanceMissingRow
{
    /// <summary>
    /// Builds a row for a period, with Meta read as e.g. "P3 · &lt;teacher&gt;" plus "
    /// (substitute)" when Substituted. Draft is true only for the exact state "draft". Minutes
    /// falls back to 0 when no overdue figure is given, which puts such rows last in the descending
    /// sort.
    /// </summary>
    public AttendanceMissingRow(AttendancePeriod p)
    {
        Time = AttendanceFormat.Clock(p.Start);
        Title = p.Section + " · " + p.Subject;
        Meta = "P" + p.PeriodNo + " · " + (p.Teacher ?? L.Instance.Get("No teacher")) + (p.Substituted ? " (" + L.Instance.Get("substitute") + ")" : "");
        Draft = p.State == "draft";
        Minutes = p.MinutesOverdue ?? 0;
    }

    /// <summary>
    /// A daily register has no start time, so the Time column holds the localised word "Day". Its
    /// place in the list then depends only on Minutes.
    /// </summary>
    public AttendanceMissingRow(DailyRegisterState d)
    {
        Time = L.Instance.Get("Day");
        Title = d.Section + " · " + L.Instance.Get("Daily register");
        Meta = L.Instance.Get("Class teacher") + " · " + (d.Teacher ?? L.Instance.Get("No teacher"));
        Draft = d.State == "draft";
        Minutes = d.MinutesOverdue ?? 0;
    }

    public string Time { get; }
    public string Title { get; }
    public string Meta { get; }
    public bool Draft { get; }
    public int Minutes { get; }

    /// <summary>
    /// Any row that is not a draft reads "Not taken", because LoadAsync builds rows only for the
    /// "missing" and "draft" states.
    /// </summary>
    public string StateText => L.Instance.Get(Draft ? "Draft saved" : "Not taken");
    public string MinutesText => L.T(":n min since start", ("n", Minutes));
}

/// <summary>One section: present / absent and registers taken.</summary>
public sealed class AttendanceSectionRow(AttendanceSectionSummary s)
{
    public string Section => s.Section;
    /// <summary>
    /// A figure the summary does not report shows as "—", so Present 28 with Absent null reads "28
    /// · —".
    /// </summary>
    public string Counts => (s.Present?.ToString(CultureInfo.InvariantCulture) ?? "—") + " · " + (s.Absent?.ToString(CultureInfo.InvariantCulture) ?? "—");
    /// <summary>
    /// Formats one decimal place in invariant culture, so 87.5 gives "87.5%" and 90 gives "90.0%".
    /// A null percentage reads "Not marked".
    /// </summary>
    public string Percent => s.Percentage is { } p ? p.ToString("0.0", CultureInfo.InvariantCulture) + "%" : L.Instance.Get("Not marked");
    /// <summary>
    /// Empty when nothing is marked, so the view shows no "of 0 marked".
    /// </summary>
    public string MarkedText => s.Marked > 0 ? L.T("of :n marked", ("n", s.Marked)) : "";
    /// <summary>
    /// Submitted over scheduled periods, e.g. 5 and 7 give "5/7".
    /// </summary>
    public string Registers => s.Submitted + "/" + s.Periods;
    public string OverdueText => s.Missing > 0 ? L.T(":n overdue", ("n", s.Missing)) : "";
}

/// <summary>One absentee for follow-up.</summary>
public sealed class AttendanceAbsentRow(Absentee a)
{
    public string Name => a.FullName;
    public string Meta => "· " + a.Section + " · " + a.AdmissionNo;
    /// <summary>
    /// Math.Abs lets both 1 and -1 take the singular wording, while 0 and 2 take the plural.
    /// </summary>
    public string Periods => Math.Abs(a.PeriodsAbsent) == 1 ? L.T(":n period", ("n", a.PeriodsAbsent)) : L.T(":n periods", ("n", a.PeriodsAbsent));
}

/// <summary>Today / a past day — where the school is now and who still owes.</summary>
public sealed partial class AttendanceTodayViewModel(DraraRixApi api) : ObservableObject, IPage
{
    public string Key => "attendance-today";
    public string Title => "Attendance today";

    /// <summary>
    /// Every headline property reads Report, so each one is listed here to refresh when it changes.
    /// A new property that reads Report must be added to this list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtitle), nameof(IsHoliday), nameof(NoSchedule), nameof(HasDay), nameof(HolidayText), nameof(Outstanding), nameof(NotSubmitted), nameof(NotSubmittedSub), nameof(Submitted), nameof(UpcomingText), nameof(Absent), nameof(LateLeaveText), nameof(Cancelled), nameof(AbsenteesCount))]
    private AttendanceDayReport? _report;
    [ObservableProperty] private string? _error;
    /// <summary>
    /// Only the value "yesterday" changes what LoadAsync requests. "today" and any other value load
    /// the current day.
    /// </summary>
    [ObservableProperty] private string _day = "today";

    public ObservableCollection<AttendanceMissingRow> Missing { get; } = [];
    public ObservableCollection<AttendanceSectionRow> Sections { get; } = [];
    public ObservableCollection<AttendanceAbsentRow> Absentees { get; } = [];

    public string Subtitle
    {
        get
        {
            // Empty until the first report arrives. The bells part is appended only when the
            // report names a Schedule.
            var r = Report; if (r is null) return "";
            return AttendanceFormat.LongDate(r.Date) + " · " + $"{L.T("as of :time", ("time", AttendanceFormat.ClockAmPm(r.At)))}{(r.Schedule is { } name ? " · " + L.T(":name bells", ("name", name)) : "")}";
        }
    }

    public bool IsHoliday => Report?.Holiday is not null;
    /// <summary>
    /// With no holiday, exactly one of NoSchedule and HasDay is true, depending on Schedule. On a
    /// holiday both are false.
    /// </summary>
    public bool NoSchedule => Report is { Holiday: null, Schedule: null };
    public bool HasDay => Report is { Holiday: null, Schedule: not null };
    public string HolidayText => L.T("Holiday — :reason", ("reason", Report?.Holiday ?? ""));

    // Totals are the daemon's job; the client counts nothing up — it only reads.
    private int T(string k) => Report?.Totals.GetValueOrDefault(k) ?? 0;

    /// <summary>
    /// Drafts count as outstanding alongside missing registers. NotSubmitted shows the same sum.
    /// </summary>
    public bool Outstanding => T("missing") + T("draft") > 0;
    public string NotSubmitted => (T("missing") + T("draft")).ToString(CultureInfo.InvariantCulture);
    public string NotSubmittedSub => L.T("of :due periods already started · :draft saved as draft", ("due", T("due")), ("draft", T("draft")));
    public string Submitted => T("submitted").ToString(CultureInfo.InvariantCulture);
    public string UpcomingText => L.T(":n periods still to come", ("n", T("upcoming")));
    public string Absent => T("absent").ToString(CultureInfo.InvariantCulture);
    public string LateLeaveText => L.T(":late late · :leave on leave", ("late", T("late")), ("leave", T("leave")));
    public string Cancelled => T("cancelled").ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads the Absentees collection, not a report total. It refreshes only through Report's
    /// notification, which is why LoadAsync fills Absentees before setting Report.
    /// </summary>
    public string AbsenteesCount => L.T(":n students · for follow-up", ("n", Absentees.Count));

    public async Task LoadAsync()
    {
        Error = null;
        try
        {
            // For example, when Now falls on a 10 March morning, the request is made as at 9 March
            // 23:59, the last minute of the previous day.
            DateTime? at = Day == "yesterday" ? AttendanceFormat.Now.Date.AddDays(-1).AddHours(23).AddMinutes(59) : null;
            var r = await api.AttendanceTodayAsync(at);
            Missing.Clear();
            // Merges missing or draft periods with missing or draft daily registers and orders
            // them by Minutes descending, so the register waiting longest comes first.
            foreach (var row in r.Day.Periods.Where(p => p.State is "missing" or "draft").Select(p => new AttendanceMissingRow(p))
                                    .Concat(r.Day.Daily.Where(d => d.State is "missing" or "draft").Select(d => new AttendanceMissingRow(d)))
                                    .OrderByDescending(r => r.Minutes))
                Missing.Add(row);
            Sections.Clear();
            foreach (var s in r.Day.Sections) Sections.Add(new AttendanceSectionRow(s));
            Absentees.Clear();
            foreach (var a in r.Absentees) Absentees.Add(new AttendanceAbsentRow(a));
            // Set last, so the derived properties it notifies see the collections already filled.
            Report = r.Day;
        }
        catch (ApiException ex)
        {
            Error = Support.ApiErrorText.Text(ex);
        }
    }

    /// <summary>
    /// Bound as a command that takes the day value from the view, stores it in Day and reloads.
    /// </summary>
    [RelayCommand]
    private async Task PickAsync(string day)
    {
        Day = day;
        await LoadAsync();
    }
}
