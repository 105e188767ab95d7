/*
 * Shows an attendance report for the session so far: LoadAsync sends the date range, class,
 * threshold and below-only filter to the API, writes the returned dates and threshold back into
 * those fields, then stores the page in Report. Setting Report refreshes every binding, so the
 * headline figures, class lines and student list are all recomputed from it. The class list is
 * filled once, on the first successful load. Commands reload, lift the 60-row cap, open a student
 * or the metrics page, and export the current filters as CSV.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using DraraRix.Client;
using DraraRix.Client.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One page that says who is in sums over the session so far.</summary>
public sealed partial class SessionAttendanceViewModel : ReportPage
{
    private IServiceProvider _services;

    /// <summary>
    /// Uses the OnlyBelow flag stored on the loaded page, not the local field, and sorts lowest
    /// percentage first; rows with no percentage sort as 999, after every real value.
    /// </summary>
    private List<SessionAttendanceRow> All => Report?.Report.Rows
        .Where(r => Report?.OnlyBelow != true || r.Below)
        .OrderBy(r => r.Percentage ?? 999).ToList() ?? new();

    /// <summary>
    /// Labels use the threshold the server applied, not the text box; 75 only shows before any
    /// report has loaded.
    /// </summary>
    private int T => Report?.Report.Threshold ?? 75;

    [ObservableProperty] private SessionAttendancePage? _report;

    [ObservableProperty] private DateTime? _from;
    [ObservableProperty] private DateTime? _to;
    [ObservableProperty] private AttendanceSectionOption? _section;
    [ObservableProperty]
    private bool _showAll;

    [ObservableProperty] private string _threshold;
    [ObservableProperty] private bool _onlyBelow;

    private static readonly AttendanceSectionOption AllClasses = new("", "All classes");

    public SessionAttendanceViewModel(DraraRixApi api, IServiceProvider services) : base(api)
    {
        _services = services;
        _threshold = "75";
        Sections = new ObservableCollection<AttendanceSectionOption>();
    }

    public override string Title => "Attendance over the session";

    public override string Subtitle
    {
        get
        {
            var r = Report?.Report;
            return r == null ? "" : $"{ReportText.Date(r.From, "d MMM yyyy")} – {ReportText.Date(r.To, "d MMM yyyy")} · {L.T(":n school days with registers", ("n", r.Days))}";
        }
    }

    public override IReadOnlyList<PageAction> Actions =>
    [
        new("CSV", "file-csv", CsvCommand),
        new("Definition", "book-open-text", DefinitionCommand),
    ];

    public ObservableCollection<AttendanceSectionOption> Sections { get; }

    // ---- the headline ------------------------------------------------------

    public string Overall => Report?.Report.Overall is { } o ? $"{o.ToString("0.0", CultureInfo.InvariantCulture)}%" : "—";

    public string BelowLabel => L.T("Below :n%", ("n", T)).ToUpper(L.Instance.Culture);

    public int Below => Report?.Report.Below ?? 0;

    public string BelowNote => L.T("students — board exams usually need :n%", ("n", T));

    public int Unmarked => Report?.Report.UnmarkedStudents ?? 0;

    // ---- by class ----------------------------------------------------------

    public IReadOnlyList<SessionSectionLine> ByClass => Report?.Report.Sections.Select(s => new SessionSectionLine(s, T)).ToList() ?? [];

    // ---- the students ------------------------------------------------------

    public IReadOnlyList<SessionStudentLine> Students => (ShowAll ? All : All.Take(60)).Select(r => new SessionStudentLine(r, T)).ToList();

    /// <summary>
    /// With 140 rows and ShowAll off, n = min(60, 140) = 60, giving "60 of 140"; with ShowAll on,
    /// int.MaxValue makes n equal the full count.
    /// </summary>
    public string StudentsCount => L.T("lowest first · :n of :total", new("n", Math.Min(ShowAll ? int.MaxValue : 60, All.Count)), new("total", All.Count));

    public bool CanShowAll => !ShowAll && All.Count > 60;

    public string EmptyText => Report?.OnlyBelow == true ? L.T("Nobody is below :n%.", ("n", T)) : L.Instance.Get("Nobody matches.");

    /// <summary>String-bound in XAML, so parse defensively.</summary>
    private int? ThresholdValue => int.TryParse(Threshold, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? Math.Clamp(n, 1, 100) : null;

    /// <summary>Null sends no section, which means every class.</summary>
    private string? SectionId => string.IsNullOrEmpty(Section?.Id) ? null : Section.Id;

    /// <summary>
    /// Drops the time of day; a null date stays null, so the API gets no bound on that side.
    /// </summary>
    private static DateOnly? Day(DateTime? d) => d is { } x ? DateOnly.FromDateTime(x) : null;

    public override async Task LoadAsync()
    {
        Error = null;
        try
        {
            var p = await Api.SessionAttendanceAsync(Day(From), Day(To), SectionId, ThresholdValue, OnlyBelow);
            // Classes are added only while the list is empty, so later reloads keep the list, and
            // Section is defaulted only if nothing was picked yet.
            if (Sections.Count == 0)
            {
                // This entry's empty Id becomes a null SectionId, so picking it sends no class
                // filter; its label is translated when the list is filled.
                Sections.Add(AllClasses with { Label = L.Instance.Get("All classes") });
                foreach (var s in p.AllSections)
                {
                    Sections.Add(s);
                }
                Section ??= Sections[0];
            }
            // The server's values replace what the user entered: a typed threshold of 150 is
            // clamped and sent as 100, then shows as "100"; an unparseable one is sent as null and
            // replaced by the server's threshold.
            From = ReportText.Date(p.Report.From)?.ToDateTime(TimeOnly.MinValue);
            To = ReportText.Date(p.Report.To)?.ToDateTime(TimeOnly.MinValue);
            Threshold = p.Report.Threshold.ToString(CultureInfo.InvariantCulture);
            Report = p;
        }
        catch (ApiException e)
        {
            // An API error leaves the previous Report on screen and only sets Error; other
            // exception types are not caught here.
            Error = ApiErrorText.Text(e);
        }
    }

    [RelayCommand]
    private Task ShowAsync() => LoadAsync();

    [RelayCommand]
    private void ShowEveryone() => ShowAll = true;

    [RelayCommand]
    private async Task PickClassAsync(string sectionId)
    {
        // An id not in the list keeps the current class, but the page still reloads.
        Section = Sections.FirstOrDefault(s => s.Id == sectionId) ?? Section;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task OpenStudentAsync(string id)
    {
        // StudentId must be set on the new page before the shell shows it.
        var page = _services.GetRequiredService<StudentViewModel>();
        page.StudentId = id;
        await _services.GetRequiredService<ShellViewModel>().ShowAsync(page);
    }
    [RelayCommand]
    private Task DefinitionAsync() => _services.GetRequiredService<ShellViewModel>().OpenAsync("metrics");

    [RelayCommand]
    private async Task CsvAsync()
    {
        try
        {
            // Sends the current field values, which can differ from the loaded report if filters
            // were edited without reloading; a missing date puts "session" or "today" in the file
            // name.
            await ReportText.SaveCsvAsync(
                $"attendance-{From?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? "session"}-{To?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? "today"}.csv",
                () => Api.SessionAttendanceCsvAsync(Day(From), Day(To), SectionId, ThresholdValue, OnlyBelow));
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed.
    /// </summary>
    partial void OnReportChanged(SessionAttendancePage? value) => OnPropertyChanged(string.Empty);

    /// <summary>
    /// ShowAll only affects the student list, so only these three properties are raised.
    /// </summary>
    partial void OnShowAllChanged(bool value) => Changed(new[] { nameof(Students), nameof(StudentsCount), nameof(CanShowAll) });
}
