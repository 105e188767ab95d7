using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// The three brand tones a percentage reads in. <c>≥80</c> teal, <c>60–79</c>
/// navy, below red; a missing value (nothing appeared) reads as grey, never
/// guessed at.
/// </summary>
public static class SubjectTone
{
    // Brushes, built once and shared — they are rows drawn on every
    // refresh, so they are not re-parsed per cell.
    private static readonly Brush Teal    = ReportText.Brush("#0F6260");
    private static readonly Brush Navy    = ReportText.Brush("#0E2A47");
    private static readonly Brush Red     = ReportText.Brush("#B91C1C");
    private static readonly Brush Ink     = ReportText.Brush("#98A2B3");
    private static readonly Brush TealBar = ReportText.Brush("#12968F");
    private static readonly Brush NavyBar = ReportText.Brush("#173C60");
    private static readonly Brush RedBar  = ReportText.Brush("#EF4444");

    public static Brush Of(double? v) =>
          v is null ? Ink
        : v >= 80    ? Teal
        : v >= 60    ? Navy
        : Red;

    /// <summary>
    /// A missing value falls through to the red bar, unlike Of, which greys it.
    /// </summary>
    public static Brush Bar(double? v) =>
          v >= 80 ? TealBar
        : v >= 60 ? NavyBar
        : RedBar;

    /// <summary>
    /// Drops a trailing zero and keeps at most one decimal, e.g. 72.0 shows "72" and 66.67 shows
    /// "66.7"; null shows a dash.
    /// </summary>
    public static string Num(double? v) =>
        v is { } x ? x.ToString("0.#", CultureInfo.InvariantCulture) : "—";
}

/// <summary>
/// A completed subject drawn as a progress line — pass rate in tone over a
/// background track.
/// </summary>
public sealed class SubjectCard
{
    private readonly SubjectAnalysisLine s;
    public SubjectCard(SubjectAnalysisLine s) => this.s = s;

    public string Subject => s.Subject;
    public string Appeared => L.T(":n appeared", ("n", s.Appeared));
    public string Pass => SubjectTone.Num(s.PassRate) + "%";
    public Brush Tone => SubjectTone.Of(s.PassRate);
    public Brush BarBrush => SubjectTone.Bar(s.PassRate);
    /// <summary>
    /// Fill and Rest always sum to one star, so a pass rate of 72 gives 0.72 to the bar and 0.28 to
    /// the track; a missing rate draws an empty bar.
    /// </summary>
    public GridLength Fill => new(Math.Clamp((s.PassRate ?? 0) / 100.0, 0, 1), GridUnitType.Star);
    public GridLength Rest => new(1 - Math.Clamp((s.PassRate ?? 0) / 100.0, 0, 1), GridUnitType.Star);
    public string Detail =>
        L.T("Average :avg% · :d at 80%+ · :f failed",
            ("avg", SubjectTone.Num(s.Avg)), ("d", s.Distinction), ("f", s.Appeared - s.Passed));
}

/// <summary>
/// One subject×stream cell as a table row. Every figure presents as it
/// computes: a cell with nobody in it shows a dash, never a zero.
/// </summary>
public sealed class SubjectCellRow(SubjectCell c)
{
    public SubjectCell C { get; } = c;

    /// <summary>
    /// Zero or negative absentees show a dash instead of a number.
    /// </summary>
    public string Absent =>
        C.Absent <= 0 ? "—" : C.Absent.ToString(CultureInfo.InvariantCulture);

    public string Avg => SubjectTone.Num(C.Avg);
    public Brush AvgTone => SubjectTone.Of(C.Avg);

    /// <summary>
    /// A missing pass rate shows a bare dash, without a percent sign.
    /// </summary>
    public string PassRate => C.PassRate is { } p ? SubjectTone.Num(p) + "%" : "—";
    public Brush PassTone => SubjectTone.Of(C.PassRate);

    /// <summary>Grade bands in ordinal key order, each as its key and count.</summary>
    public IReadOnlyList<string> Grades =>
        C.Grades.OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Key + " " + g.Value).ToList();
}

/// <summary>
/// Which subjects are failing, by subject and by stream — the teaching decision
/// page: a weak subject here points at a teacher.
///
/// <para>Ordering is the server's, read as-is: nothing is re-ranked client-side.</para>
/// </summary>
public sealed partial class SubjectAnalysisViewModel(DraraRixApi api) : ReportPage(api)
{
    public override string Title => "Subject analysis";
    public override string Subtitle =>
        Report is null ? "" : $"{Report.Exam.Name} · {L.T("published version :v", ("v", Report.Exam.PublishedVersion))} · {L.Instance.Get("weakest subjects first")}";

    /// <summary>
    /// The save action is offered only once a report has loaded.
    /// </summary>
    public override IReadOnlyList<PageAction> Actions =>
        Report is null ? Array.Empty<PageAction>() : new[] { SaveViewAction };

    /// <summary>Saving carries the exam, so the view reopens on the same
    /// figure it was taken from rather than the default.</summary>
    protected override string? SaveRoute => "app.reports.subjects";
    /// <summary>
    /// With no report loaded, no exam parameter is sent.
    /// </summary>
    protected override IReadOnlyDictionary<string, string> SaveParams =>
        Report is null ? new Dictionary<string, string>() : new() { ["exam"] = Report.Exam.Id };

    /// <summary>The published exam to read.</summary>
    public string? ExamId { get; set; }

    [ObservableProperty] private SubjectAnalysis? _report;
    [ObservableProperty] private SubjectExamOption? _exam;

    public IReadOnlyList<SubjectExamOption> Exams => Report?.Exams ?? Array.Empty<SubjectExamOption>();

    /// <summary>Weakest subject first — the server's order, carried through
    /// untouched.</summary>
    public IReadOnlyList<SubjectCard> Cards =>
        Report?.Subjects.Select(s => new SubjectCard(s)).ToList() ?? new List<SubjectCard>();

    public IReadOnlyList<SubjectCellRow> Rows =>
        Report?.Rows.Select(c => new SubjectCellRow(c)).ToList() ?? new List<SubjectCellRow>();

    public override async Task LoadAsync()
    {
        // Clears the previous message so a successful reload leaves no error visible.
        Error = null;
        try { Report = await Api.SubjectAnalysisAsync(ExamId); }
        catch (ApiException x) { Error = ApiErrorText.Text(x); }
    }

    /// <summary>Binding the exam in the picker asks for that exam's figures.</summary>
    private bool _quiet;

    partial void OnExamChanged(SubjectExamOption? value)
    {
        // A null selection never triggers a load.
        if (_quiet || value is null) return;
        ExamId = value.Id;
        // Fire-and-forget: load failures are caught inside LoadAsync and shown through Error.
        _ = LoadAsync();
    }

    // The window binds this once and the server's value lands after — bind
    // once, then tell every figure it has a value.
    partial void OnReportChanged(SubjectAnalysis? value)
    {
        // An empty property name raises change for every binding at once, so Cards, Rows, Exams,
        // Title, Subtitle and Actions all refresh from the new report.
        OnPropertyChanged(string.Empty);
        // Suppresses OnExamChanged while the picker is synced to the loaded report, so the
        // selection does not start a second load of the same exam.
        _quiet = true;
        // Selects the option whose Id matches the loaded exam; if none matches, the picker is left
        // empty.
        Exam = value?.Exams.FirstOrDefault(x => x.Id == value.Exam.Id);
        _quiet = false;
    }
}
