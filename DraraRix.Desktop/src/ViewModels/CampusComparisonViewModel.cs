using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Desktop.Support;
using DraraRix.Client.Http;
using System.Windows;

namespace DraraRix.Desktop.ViewModels;
/// <summary>A header cell in the comparison grid — upper-cased name with its code.</summary>
public sealed record ComparisonHead(string Name, string Code);

/// <summary>
/// The network page's "Campus comparison" report: the same measures for every campus,
/// side by side in a column per campus — rows for students, admissions, billed /
/// collected-net / outstanding, attendance, result pass-rate and average — with the best
/// value per row (lowest for outstanding), each campus's sync freshness, and a per-row
/// "value vs largest value" bar. Needs the Network plan (HTTP 402 lands on the locked
/// state). See <see cref="ReportPeriodPage"/>.
/// </summary>
public sealed partial class CampusComparisonViewModel : ReportPeriodPage
{
    [ObservableProperty] private CampusComparisonReport? _report;
    [ObservableProperty] private bool _locked;

    /// <summary>
    /// Raising PropertyChanged with an empty name refreshes every binding, because Heads, Rows,
    /// Freshness, Footnote, Visible, OneCampus and Subtitle are all computed from the report.
    /// </summary>
    partial void OnReportChanged(CampusComparisonReport? value) => OnPropertyChanged(string.Empty);

    /// <summary>
    /// Locked feeds Visible, OneCampus, Subtitle and Actions, so every binding is refreshed here as
    /// well.
    /// </summary>
    partial void OnLockedChanged(bool value) => OnPropertyChanged(string.Empty);

    /// <summary>The grid's header cells, one per campus, in report order. Empty without
    /// a report.</summary>
    public IReadOnlyList<ComparisonHead> Heads => Report is { } r
        ? r.Campuses.Select(c => new ComparisonHead(c.Campus.Name.ToUpperInvariant(),
             c.Campus.Code)).ToList()
        : new List<ComparisonHead>();

    /// <summary>One campus's value for a metric (null = no data).</summary>
    private static double? Value(ComparisonColumn c, string key) => key switch
    {
        "students" => c.Students,
        "admissions" => c.Admissions,
        "billed" => (double)c.Billed,
        "collected" => (double)c.Collected,
        "collection_rate" => c.CollectionRate,
        "per_student" => (double)c.PerStudent,
        "outstanding" => (double)c.Outstanding,
        "attendance" => c.Attendance,
        "pass_rate" => c.PassRate,
        "avg_percentage" => c.AvgPercentage,
        _ => null,
    };

    /// <summary>The network total for the same metric (printed next to the row), or null
    /// when the metric has none.</summary>
    private static double? NetworkValue(ComparisonNetwork n, string key) => key switch
    {
        "students" => n.Students,
        "admissions" => n.Admissions,
        "billed" => (double)n.Billed,
        "collected" => (double)n.Collected,
        "collection_rate" => n.CollectionRate,
        "per_student" => (double)n.PerStudent,
        "outstanding" => (double)n.Outstanding,
        _ => null,
    };

    /// <summary>The row's display text; "—" when there is no value.</summary>
    private static string Fmt(double? v, string type) => v is not { } x ? "—" : type switch
    {
        "money" => Pkr.Format((decimal)x),
        "pct" => ReportText.Pct(x),
        _ => x.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>The comparison rows: each metric's per-campus values in column order,
    /// the best one marked, each with a value-vs-largest-value bar, the network total beside.</summary>
    public IReadOnlyList<ComparisonRow> Rows
    {
        get
        {
            // With no report there are no rows, and the grid stays empty instead of showing
            // dashes.
            if (Report is not { } r) return Array.Empty<ComparisonRow>();
            var rows = new List<ComparisonRow>();
            foreach (var (key, label, type, better, definition) in Measures)
            {
                // Values keep the campus column order, with null wherever a campus has no data, so
                // each cell lines up under its header.
                var values = r.Campuses.Select(c => Value(c, key)).ToList();
                var numbers = values.OfType<double>().ToList();
                // The largest value scales every bar in the row. When no campus has data, or the
                // largest value is zero or below, max stays at or below zero and every bar is
                // empty.
                var max = numbers.Count > 0 ? numbers.Max() : 0;
                // A best value is only marked when the row has a direction and at least two
                // campuses have data, since a lone value has nothing to beat.
                double? best = better is null || numbers.Count <= 1 ? null
                    : better == "high" ? numbers.Max() : numbers.Min();
                var cells = values.Select(v =>
                {
                    // Each bar is value ÷ largest value, capped at 1. For example, 300 against a
                    // largest of 1,200 gives a fill of 0.25 and a gap of 0.75 as star widths.
                    var ratio = v is { } x && max > 0 ? Math.Min(1, x / max) : 0;
                    // Every campus holding the best value is marked, so ties mark more than one
                    // cell.
                    return new ComparisonCell(
                        Text: Fmt(v, type),
                        IsBest: v is not null && v == best,
                        HasValue: v is not null && max > 0,
                        BarFill: new GridLength(ratio, GridUnitType.Star),
                        BarGap: new GridLength(1 - ratio, GridUnitType.Star),
                        LowerIsBetter: better == "low");
                }).ToList();
                // Attendance, pass rate and average result have no network total. Those rows get a
                // blank instead of "—".
                var network = NetworkValue(r.Network, key);
                rows.Add(new ComparisonRow(
                    Label: L.Instance.Get(label),
                    Definition: L.Instance.Get(definition),
                    Cells: cells,
                    NetworkText: network is null && key is "attendance" or "pass_rate" or "avg_percentage"
                        ? "" : Fmt(network, type)));
            }
            // Rows are rebuilt on every read, so each access produces new lists.
            return rows;
        }
    }

    /// <summary>"Freshness" row: each campus's last sync time in column order, shown at
    /// UTC+5; without one, "live (this host)" on a campus edition, else "not synced yet".</summary>
    public IReadOnlyList<string> Freshness => Report is { } r
        ? r.Campuses.Select(c => r.Freshness.GetValueOrDefault(c.Campus.Id) is { } at
            ? at.ToOffset(TimeSpan.FromHours(5)).ToString("dd MMM, hh:mm tt",
                System.Globalization.CultureInfo.InvariantCulture)
            : L.Instance.Get(r.Edition == "campus" ? "live (this host)" : "not synced yet")).ToList()
        : new List<string>();

    /// <summary>The report's caption line, with the attendance-day and result totals.</summary>
    public string Footnote => Report is { } r
        ? L.T("marks the best campus for each measure (lowest for outstanding). Attendance counts :days student-days; pass rate counts :results published results.",
            ("days", ReportText.N(r.Campuses.Sum(c => c.AttendanceDays))),
            ("results", ReportText.N(r.Campuses.Sum(c => c.Results))))
        : "";

    /// <summary>Whether the report is loaded and not locked.</summary>
    public bool Visible => Report is not null && !Locked;

    /// <summary>Fewer than two campuses: there is nothing to compare until a second
    /// campus is added.</summary>
    public bool OneCampus => Report is { Campuses.Count: < 2 } && !Locked;

    /// <summary>The metric rows: key, display label, format, better-direction (null =
    /// none — a context row), and the hover definition.</summary>
    private static readonly (string Key, string Label, string Type, string? Better, string Definition)[] Measures =
    [
        ("students", "Active students", "n", "high", "Enrolled and active today"),
        ("admissions", "New admissions", "n", "high", "Admitted in the period"),
        ("billed", "Billed (due in period)", "money", null,
            "Dues falling due in the period, after concessions"),
        ("collected", "Collected · net", "money", "high",
            "Receipts minus refunds and reversals, by posting date"),
        ("collection_rate", "Collected ÷ billed", "pct", "high",
            "Net collected in the period ÷ billed in the period (can exceed 100% when arrears are paid)"),
        ("per_student", "Collected per student", "money", "high",
            "Net collected ÷ active students"),
        ("outstanding", "Outstanding now", "money", "low",
            "Due on or before today and unpaid"),
        ("attendance", "Attendance", "pct", "high",
            "Present-or-late days ÷ days with a submitted register (leave is not present)"),
        ("pass_rate", "Pass rate (published)", "pct", "high",
            "Passed ÷ complete published results this session"),
        ("avg_percentage", "Average result", "pct", "high",
            "Mean percentage of complete published results this session"),
    ];

    /// <summary>
    /// The page opens on the "this_month" preset, which is also the first entry in PresetKeys.
    /// </summary>
    public CampusComparisonViewModel(DraraRixApi api) : base(api, "this_month") { }

    public override string Title => "Campus comparison";

    public override string Subtitle
    {
        get
        {
            // While locked, the subtitle shows only the plan notice and never the report's period.
            if (Locked) return L.Instance.Get("Part of the Network plan");
            if (Report is not { } r) return "";
            return ReportText.Period(r.Period.Label) + " · "
                + L.T(r.Campuses.Count == 1 ? ":n campus" : ":n campuses",
                    ("n", r.Campuses.Count))
                + " · " + L.Instance.Get("same definitions as every single-campus report");
        }
    }

    /// <summary>
    /// A locked page offers no actions, so a view that cannot load cannot be saved.
    /// </summary>
    public override IReadOnlyList<PageAction> Actions =>
        Locked ? Array.Empty<PageAction>() : [SaveViewAction];

    protected override IReadOnlyList<string> PresetKeys =>
        ["this_month", "previous_month", "session", "this_year"];

    protected override string SaveRoute => "app.reports.compare";

    /// <summary>
    /// Error is cleared before the call, so a successful reload removes an earlier message.
    /// </summary>
    public override async Task LoadAsync()
    {
        Error = null;
        // A 402 response means the Network plan is missing. It switches the page to the locked
        // state without showing an error, and the previous Report is kept. Any other API failure
        // leaves Locked unchanged and shows its error text.
        try { Report = await Api.CampusComparisonAsync(Query); Locked = false; }
        catch (ApiException e) when (e.Status == 402) { Locked = true; }
        catch (ApiException e) { Error = DraraRix.Desktop.Support.ApiErrorText.Text(e); }
    }
}
