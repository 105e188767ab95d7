using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// One teacher's week, with the load and the cover both as a bar — an over-loaded teacher, or one
/// carrying much of the school's cover, is hard to see from the table of numbers alone.
/// </summary>
public sealed class TeacherLoadLine(TeacherLoadRow t, int max)
{
    /// <summary>The teacher this line is about.</summary>
    public TeacherLoadRow T { get; } = t;
    /// <summary>Timetabled periods this week, as a share of the bar.</summary>
    public GridLength PeriodsW => new((double)T.Periods / _max, GridUnitType.Star);
    /// <summary>Periods covered for someone else this week, as a share of the bar.</summary>
    public GridLength CoverW => new((double)T.CoveredForOthers / _max, GridUnitType.Star);
    /// <summary>The spare capacity left at the end of the bar.</summary>
    public GridLength RestW => new(Math.Max(0, 1 - (double)(T.Periods + T.CoveredForOthers) / _max), GridUnitType.Star);
    /// <summary>The scale every bar is drawn against.</summary>
    private readonly int _max = max;
    /// <summary>"6 timetabled + 2 cover" — the two bars on their own are harder to tell apart at a glance.</summary>
    public string Tip => L.T(":n timetabled + :c cover", ("n", T.Periods), ("c", T.CoveredForOthers));
    /// <summary>"—" for nothing happening, so zero columns across every row are not what the page is about.</summary>
    private static string Dash(int n) => n > 0 ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—";
    /// <summary>"—" when nothing, and the count otherwise.</summary>
    public string CoveredFor  => Dash(T.CoveredForOthers);
    /// <summary>"—" when nothing, and the count otherwise.</summary>
    public string CoveredBy   => Dash(T.CoveredByOthers);
    /// <summary>"—" when nothing, and the count otherwise.</summary>
    public string Cancelled   => Dash(T.Cancelled);
    /// <summary>Whether they actually covered something, for the pill that goes with it.</summary>
    public bool AnyCoveredFor => T.CoveredForOthers > 0;
    /// <summary>
    /// Same rule as AnyCoveredFor: the pill shows only for a count above zero.
    /// </summary>
    public bool AnyCoveredBy  => T.CoveredByOthers > 0;
    public bool AnyCancelled  => T.Cancelled > 0;
    /// <summary>"3 · 5" — sections and subjects.</summary>
    public string SectionsSubjects => T.Sections + " · " + T.Subjects;
}

/// <summary>
/// Teacher load & substitutions — who is actually in front of a class vs who the timetable says should be,
/// week by week.
/// </summary>
public sealed partial class TeacherLoadViewModel(DraraRixApi api) : ReportPage(api)
{
    /// <inheritdoc />
    public override string Title => "Teacher load & substitutions";

    /// <inheritdoc />
    public override string Subtitle =>
        Report is not { } r
            ? ""
            : L.T("Week of :from – :to", ("from", ReportText.Date(r.From, "dd MMM")), ("to", ReportText.Date(r.To, "dd MMM yyyy"))) +
              (r.Timetable is { } t
                  ? " · " + L.T("timetable v:v", ("v", t.Version)) + " · " + L.T(":n teaching slots a week", ("n", r.Slots))
                  : " · " + L.Instance.Get("no published timetable"));

    /// <inheritdoc />
    public override IReadOnlyList<PageAction> Actions =>
    [
        SaveViewAction,
        new PageAction("Previous week", "caret-left",  PreviousWeekCommand),
        new PageAction("Next week",     "caret-right", NextWeekCommand),
    ];

    /// <inheritdoc />
    protected override string SaveRoute => "app.reports.teachers";

    /// <inheritdoc />
    protected override IReadOnlyDictionary<string, string> SaveParams =>
        Report is { } r ? new Dictionary<string, string> { ["week"] = r.From } : new Dictionary<string, string>();

    /// <summary>The week to show — <see langword="null" /> reads the current week.</summary>
    public DateOnly? Week { get; set; }
    /// <summary>Set by <see cref="LoadAsync" />.</summary>
    [ObservableProperty] private TeacherLoadReport? _report;
    /// <summary>One row per teacher in the report, each drawn against the week's largest load.</summary>
    public IReadOnlyList<TeacherLoadLine> Rows => Report is not { } r
        ? []
        : r.Rows.Select(t => new TeacherLoadLine(t, Math.Max(1, r.Max))).ToList();

    /// <summary>
    /// An empty property name tells bindings that every property changed. Subtitle, SaveParams and
    /// Rows all re-read, and Rows builds fresh lines on each read.
    /// </summary>
    partial void OnReportChanged(TeacherLoadReport? value) => OnPropertyChanged(string.Empty);

    /// <inheritdoc />
    public override async Task LoadAsync()
    {
        // Clears any earlier failure before trying again.
        Error = null;
        // A null Week asks for the current week. On failure Report keeps its previous value, so
        // the last good week stays on screen beside the error.
        try { Report = await Api.TeacherLoadAsync(Week); }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>Steps the page to the week before the one it is showing.</summary>
    [RelayCommand]
    private async Task PreviousWeekAsync()
    {
        // Steps from the week the report actually shows, not from Week. It falls back to today
        // only when no report has loaded or its From does not read as a date. If a load fails,
        // Report is unchanged, so pressing again asks for the same week rather than stepping
        // further.
        Week = (ReportText.Date(Report?.From) ?? DateOnly.FromDateTime(DateTime.Today)).AddDays(-7);
        await LoadAsync();
    }

    /// <summary>Steps the page to the week after the one it is showing.</summary>
    [RelayCommand]
    private async Task NextWeekAsync()
    {
        // Same rule as the previous week, seven days forward. A report starting on a Monday moves
        // to the following Monday.
        Week = (ReportText.Date(Report?.From) ?? DateOnly.FromDateTime(DateTime.Today)).AddDays(7);
        await LoadAsync();
    }
}
