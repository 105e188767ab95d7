/*
 * Loads a fee-collection summary from the API for the chosen period and turns its totals,
 * per-method, per-head, per-cashier and trend data into formatted strings and rows for the view.
 * LoadAsync fetches the summary, passes its period to Shown, then assigns Report. Assigning Report
 * raises a change notification for every property, so each computed getter re-reads it. Commands
 * toggle the trend table and the metric explanations, drill into entries over the same date range,
 * export CSV files and print a snapshot. An ApiException from any of these is caught and shown
 * through Error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Fee collection: posted money in by date — gross, refunds, reversals, net
/// per method; which head and which kind it came from; cashier accountability;
/// the trend. Every number is the API's — a refund or reversal is never hidden
/// inside a receipt count, and a deposit never passes for a fee.
/// </summary>
public sealed partial class CollectionReportViewModel : ReportPeriodPage
{
    private readonly IServiceProvider services;
    private readonly DocumentPrinter printer;

    /// <summary>
    /// The base page receives the API client and the "today" key; services is kept to resolve the
    /// entries page and the shell only when a command needs them.
    /// </summary>
    public CollectionReportViewModel(DraraRixApi api, IServiceProvider services, DocumentPrinter printer) : base(api, "today")
    {
        this.services = services;
        this.printer = printer;
    }

    public override string Title => "Fee collection";
    public override string Subtitle => "Posted receipts, refunds and reversals — from the authoritative ledger";

    public override IReadOnlyList<PageAction> Actions =>
        [
            SaveViewAction,
            new("Excel", "microsoft-excel-logo", ExcelCommand),
            new("CSV", "file-csv", CsvCommand),
            new("Print", "printer", PrintCommand),
        ];

    /// <summary>
    /// Preset period keys the base page offers for this report, "session" included.
    /// </summary>
    protected override IReadOnlyList<string> PresetKeys =>
        ["today", "yesterday", "this_week", "this_month", "previous_month", "this_year", "session"];

    protected override string SaveRoute => "app.reports.collection";

    [ObservableProperty] private CollectionSummary? _report;
    [ObservableProperty] private bool _showTable;
    [ObservableProperty] private bool _showHow;

    /// <summary>
    /// Every display property is computed from Report, so an empty property name tells bindings
    /// that all of them changed, rather than listing each one.
    /// </summary>
    partial void OnReportChanged(CollectionSummary? value) => OnPropertyChanged(string.Empty);

    /// <summary>
    /// Only these two getters read ShowTable, so only they are re-notified.
    /// </summary>
    partial void OnShowTableChanged(bool value) => Changed("TrendToggleText", "TrendToggleIcon");

    private CollectionSummaryTotals? T => Report?.Totals;

    public ReportMetaView? Meta => Report is null ? null : new(Report.Meta);

    public string Gross => T is null ? "" : Pkr.Format(T.Gross);
    /// <summary>
    /// A minus sign is added only to a non-zero amount, so a period with no refunds shows no "−0";
    /// Reversals follows the same rule.
    /// </summary>
    public string Refunds => T is null ? "" : (T.Refunds == 0 ? "" : "−") + Pkr.Format(T.Refunds);
    public string Reversals => T is null ? "" : (T.Reversals == 0 ? "" : "−") + Pkr.Format(T.Reversals);
    public string Net => T is null ? "" : Pkr.Format(T.Net);
    public string ReceiptsNote => L.T(":n receipts", ("n", T?.Receipts ?? 0));

    // Definitions — the API's per-metric registry, shown under every card.
    public string GrossTip => Def("gross_collection");
    public string RefundsTip => Def("refunds");
    public string ReversalsTip => Def("reversals");
    public string NetTip => Def("net_collection");

    /// <summary>
    /// Looks the metric up by key in the API's registry and localizes its definition; an unknown
    /// key or no report gives an empty tip.
    /// </summary>
    private string Def(string key) => Report?.Metrics.GetValueOrDefault(key) is { } m ? L.Instance.Get(m.Definition) : "";

    /// <summary>Change against the equal-length previous period — the API computes it.</summary>
    public string DeltaText => Delta is { } d ? (d >= 0 ? "▲ " : "▼ ") + Math.Abs(d).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%" : "";

    /// <summary>
    /// When Delta is null, the lifted comparison is false, so "no comparison" counts as not up.
    /// </summary>
    public bool DeltaUp => Delta >= 0;

    /// <summary>
    /// Percent change of net against the comparison period, divided by the absolute previous net so
    /// the sign follows the direction even from a negative base: 40,000 to 50,000 gives 25.0,
    /// −20,000 to −10,000 gives 50.0. A previous net of zero yields null rather than dividing by
    /// zero.
    /// </summary>
    private double? Delta =>
        Report?.Comparison?.Totals is { Net: not 0 } other && T is { } now ? Math.Round((double)((now.Net - other.Net) / Math.Abs(other.Net) * 100), 1) : null;

    public string CompareText
    {
        get
        {
            var c = Report?.Comparison;
            if (c is null) return "";
            // With no comparison totals, the API's note is shown when it sent one.
            if (c.Totals is null) return c.Note is null ? "" : L.Instance.Get(c.Note);

            // The API labels the period "Previous: <range>"; on a page beside
            // the chosen period that reads as a repeat of it.
            var period = c.Period.Label.StartsWith("Previous: ", StringComparison.Ordinal) ? c.Period.Label[10..] : c.Period.Label;
            // With a percentage, the previous amount goes in brackets after the period. When Delta
            // is null because the previous net was zero, the amount leads instead.
            return Delta is not null
                ? L.T("vs :period (:amount)", ("period", period), ("amount", Pkr.Format(c.Totals.Net)))
                : L.T("vs :amount for :period", ("amount", Pkr.Format(c.Totals.Net)), ("period", period));
        }
    }

    /// <summary>
    /// Shown only when deposits were received; IncomeNet below carries the figure net of them.
    /// </summary>
    public string DepositsText => T is { DepositsReceived: not 0 } t
        ? L.T("Includes :amount refundable deposits (a liability, not income). Fee income net of deposits:", ("amount", Pkr.Format(t.DepositsReceived))) : "";

    public string IncomeNet => T is null ? "" : Pkr.Format(T.IncomeNet);

    /// <summary>
    /// A method with nothing returned shows a dash instead of a signed zero.
    /// </summary>
    public IReadOnlyList<CollectionMethodRow> Methods =>
        Report?.ByMethod.Select(m => new CollectionMethodRow(
            m.Method, L.Instance.Get(m.Label), m.Receipts.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Pkr.Format(m.Gross), m.Returned == 0 ? "—" : "−" + Pkr.Format(m.Returned), Pkr.Format(m.Net))).ToList() ?? [];

    public string TotalReceipts => T?.Receipts.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Refunds and reversals are summed into one returned figure and always carry a minus, even
    /// when the sum is zero.
    /// </summary>
    public string TotalReturned => T is null ? "" : "−" + Pkr.Format(T.Refunds + T.Reversals);

    /// <summary>
    /// Heads with a zero amount are dropped. Any kind other than the two named ones is labelled
    /// Income.
    /// </summary>
    public IReadOnlyList<CollectionHeadRow> Heads =>
        Report?.ByHead.Where(h => h.Amount != 0).Select(h => new CollectionHeadRow(
            h.Head, h.Kind, L.Instance.Get(h.Kind switch
            {
                "refundable_deposit" => "Deposit (liability)",
                "advance" => "Advance",
                _ => "Income",
            }), Pkr.Format(h.Amount))).ToList() ?? [];

    /// <summary>
    /// A single point makes no line, so the trend needs at least two.
    /// </summary>
    public bool HasTrend => (Report?.Trend)?.Points is { Count: > 1 };

    public string TrendTitle => L.Instance.Get("Net collection per " + (Report?.Trend?.Unit ?? "day"));
    public string TrendToggleText => L.Instance.Get(ShowTable ? "Show chart" : "Show table");
    public string TrendToggleIcon => ShowTable ? "chart-line-up" : "table";
    /// <summary>
    /// The column heading is upper-cased with the current UI culture, not the invariant one.
    /// </summary>
    public string TrendUnitHead => L.Instance.Get(Report?.Trend?.Unit == "month" ? "Month" : "Day").ToUpper(L.Instance.Culture);

    /// <summary>
    /// Each point gives an axis label, a tooltip of date plus amount, and the raw signed value.
    /// </summary>
    public IReadOnlyList<(string Label, string ValueLabel, double Value)> ChartPoints
    {
        get
        {
            var tr = Report?.Trend;
            if (tr is null) return [];
            // The trend is a net figure, so the chart names its signs —
            // a zero-floored line reads as if returns made no difference.
            return tr.Points.Select(
                p => (ReportText.Date(p.Bucket, tr.Unit == "month" ? "MMM yy" : "dd MMM"),
                    ReportText.Date(p.Bucket, tr.Unit == "month" ? "MMM yy" : "dd MMM") + ": " + Pkr.Format(p.Net),
                    (double)p.Net)).ToList();
        }
    }

    /// <summary>
    /// The table uses longer date formats than the chart axis, with the year and, per day, the
    /// weekday.
    /// </summary>
    public IReadOnlyList<CollectionTrendRow> TrendRows =>
        Report?.Trend?.Points.Select(p =>
            new CollectionTrendRow(ReportText.Date(p.Bucket, Report!.Trend!.Unit == "month" ? "MMMM yyyy" : "ddd dd MMM yyyy"), Pkr.Format(p.Net))).ToList() ?? [];

    /// <summary>
    /// A null list means the API sent no cashier breakdown. An empty list still shows the section.
    /// </summary>
    public bool HasCashiers => Report?.ByCashier is not null;

    public IReadOnlyList<CollectionCashierRow> Cashiers =>
        Report?.ByCashier?.Select(c => new CollectionCashierRow(c.UserId, c.Cashier,
            c.Entries.ToString(System.Globalization.CultureInfo.InvariantCulture), Pkr.Format(c.Net))).ToList() ?? [];

    // Each metric's name, meaning, formula and date basis — every number bears
    // its definition. Read from the API, so a change there reaches here with
    // no release.
    public IReadOnlyList<ReportMetricLine> HowLines => Report?.Metrics.Values.Select(m =>
        new ReportMetricLine(L.Instance.Get(m.Name), L.Instance.Get(m.Definition),
            L.Instance.Get("Formula:") + " " + m.Formula + "." + L.Instance.Get("Date basis:") + " " + L.Instance.Get(m.DateBasis))).ToList() ?? [];

    public override async Task LoadAsync()
    {
        // The old message is cleared first, so a successful reload leaves no stale error.
        Error = null;
        try
        {
            var r = await Api.CollectionReportAsync(Query, true);
            // The period comes from the response, so the page reflects what the API actually
            // reported. Report is assigned last, and that triggers the full refresh.
            Shown(r.Meta.Period);
            Report = r;
        }
        catch (ApiException ex)
        {
            // Only API failures are caught; any other exception leaves this method.
            Error = ApiErrorText.Text(ex);
        }
    }

    [RelayCommand]
    private void ToggleTable() => ShowTable = !ShowTable;

    [RelayCommand]
    private void ToggleHow() => ShowHow = !ShowHow;

    /// <summary>A method / cashier / head / kind line opens the entries behind it, over the same date range — no dead number.</summary>
    [RelayCommand]
    private async Task DrillAsync(string? filter)
    {
        var entries = services.GetRequiredService<CollectionEntriesViewModel>();
        // The entries page gets the same preset and date range, with dates as invariant
        // yyyy-MM-dd; an unset date passes null.
        entries.UsePeriod(Preset, From?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            To?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        // A null or empty filter opens the entries unfiltered.
        if (filter is { Length: > 0 } f)
        {
            // The prefix picks the filter: "method:cash" sets Method to "cash", "cashier:12" sets
            // CashierId to "12", and any other text is treated as a kind.
            if (f.StartsWith("method:", StringComparison.Ordinal)) entries.Method = f[7..];
            else if (f.StartsWith("cashier:", StringComparison.Ordinal)) entries.CashierId = f[8..];
            else entries.Kind = f;
        }

        await services.GetRequiredService<ShellViewModel>().ShowAsync(entries);
    }

    [RelayCommand]
    private Task MetricsAsync() => services.GetRequiredService<ShellViewModel>().OpenAsync("metrics");

    /// <summary>
    /// Hyphens are stripped from the reported From and To strings, which are then joined with a
    /// hyphen; before any load the stem is "report".
    /// </summary>
    private string FileStem => Report is null ? "report" : $"{Report.Meta.Period.From.Replace("-", "")}-{Report.Meta.Period.To.Replace("-", "")}";

    [RelayCommand]
    private async Task ExcelAsync()
    {
        // Despite its name, this export saves the summary as a CSV file. The download is passed as
        // a delegate, so SaveCsvAsync decides when to call it.
        try { await ReportText.SaveCsvAsync("fee-collection-" + FileStem + ".csv", () => Api.CollectionCsvAsync(Query)); }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private async Task CsvAsync()
    {
        // Exports the individual entries behind the summary, for the same query.
        try { await ReportText.SaveCsvAsync("collection-entries-" + FileStem + ".csv", () => Api.CollectionEntriesCsvAsync(Query)); }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        // Cleared so an earlier failure does not linger over a successful print.
        Error = null;
        try
        {
            var printed = await Api.PrintCollectionReportAsync(Query);
            // The snapshot id is stored before the window opens, so it is kept even if opening the
            // document fails.
            LastPrinted = printed.SnapshotId;
            await DocumentWindow.OpenAsync(System.Windows.Application.Current.MainWindow, printer, printed.SnapshotId);
        }
        catch (DraraRix.Client.Http.ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>
    /// Set only by PrintAsync and raises no change notification, so bindings do not see updates to
    /// it.
    /// </summary>
    public string? LastPrinted { get; private set; }
}
