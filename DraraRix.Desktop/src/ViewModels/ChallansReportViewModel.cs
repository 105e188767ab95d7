/*
 * Backs a page that reports the challans issued in a date range, how many the bank has confirmed,
 * and what is still open or expired; two small wrappers for charge lines and charge batches sit
 * alongside it. A change to the search text, to either date or to the preset resets the pager. The
 * pager was built around FetchAsync, which loads a fresh report and stores it in Report. Setting
 * Report raises change notifications for every derived figure and caption. The picking flag lets a
 * preset set both dates without each assignment being treated as a custom edit.
 */
using System.Linq;
using System.Windows;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Monthly collection report — every challan issued in a month and how much of it has gone
/// into the bank.
/// </summary>
public sealed partial class ChallansReportViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi api;
    private readonly IServiceProvider services;
    private readonly DocumentPrinter printer;

    public ChallansReportViewModel(DraraRixApi api, IServiceProvider services, DocumentPrinter printer)
    {
        this.api = api;
        this.services = services;
        this.printer = printer;
        // The pager receives FetchAsync as its loader, so every reload and reset it performs comes
        // back through FetchAsync.
        Pager = new ListPager(FetchAsync);
    }

    public ListPager Pager { get; }

    public string Key => "monthly";

    public string Title => "Challans issued vs confirmed";

    public string Subtitle
    {
        get
        {
            var range = From.ToString("dd MMM yyyy", L.Instance.Culture) + " – " + To.ToString("dd MMM yyyy", L.Instance.Culture);
            // Preset is null for a custom range. Any preset other than "this_month" is labelled
            // "Previous month".
            var month = Preset is { } p
                ? L.Instance.Get(p == "this_month" ? "This month" : "Previous month") + " · " + range
                : range;
            return month + " · " + L.Instance.Get("by issue date · confirmed means the bank deposit was recorded");
        }
    }

    public IReadOnlyList<PageAction> Actions => [new("Bank statements", "bank", BankCommand)];

    public IReadOnlyList<ReportPreset> Presets =>
    [
        new("this_month", L.Instance.Get("This month"), Preset == "this_month"),
        new("previous_month", L.Instance.Get("Previous month"), Preset == "previous_month"),
    ];

    public string EmptyText => L.Instance.Get(string.IsNullOrWhiteSpace(Query) ? "No challans were issued in this period." : "No challans match this search.");

    /// <summary>
    /// The wrappers are rebuilt on every read, and the list is empty until a report has loaded.
    /// </summary>
    public IReadOnlyList<ChallanReportRow> Rows => Report?.Rows.Select(r => new ChallanReportRow(r)).ToList() ?? [];

    /// <summary>
    /// A key missing from the totals, or a missing report, counts as zero, so the figures read 0
    /// before the first load.
    /// </summary>
    private CountAmount Total(string key) => Report?.Totals.GetValueOrDefault(key) ?? new CountAmount(0, 0);

    public string IssuedFigure => Report is { } r ? Pkr.Format(r.Issued.Amount) : "";

    public string IssuedSub
    {
        get
        {
            if (Report is not { } r) return "";
            var sub = L.T(":n challans", ("n", r.Issued.N));
            var replaced = Total("replaced").N;
            var cancelled = Total("cancelled").N;
            // Both counts are appended together once either is non-zero, so 2 replaced and 0
            // cancelled still shows "0 cancelled".
            if (replaced + cancelled <= 0) return sub;

            return sub + " · " + L.T(":replaced replaced, :cancelled cancelled", ("replaced", replaced), ("cancelled", cancelled));
        }
    }

    public string PaidFigure => Total("confirmed").N.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string PaidSub => L.T(":amount received", ("amount", Pkr.Format(Report?.Paid ?? 0)));

    /// <summary>
    /// Urdu uses a separate key so "Open" translates as a challan status; other languages show the
    /// literal word, uppercased.
    /// </summary>
    public string OpenLabel => (L.Instance.IsUrdu ? L.Instance.Get("Open (challan status)") : "Open").ToUpper(L.Instance.Culture);

    public string OpenFigure => Total("open").N.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string OpenSub => L.T(":amount still valid", ("amount", Pkr.Format(Total("open").Amount)));

    public string ExpiredFigure => Total("expired").N.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public bool AnyExpired => Total("expired").N > 0;

    public string ExpiredSub => L.T(":amount — reissue", ("amount", Pkr.Format(Total("expired").Amount)));

    /// <summary>
    /// When AvgDays is null the figure is a dash; 3.46 shows as "3.5" and 12.0 as "12".
    /// </summary>
    public string DaysFigure => Report?.AvgDays is { } d ? d.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "—";

    public string DaysSub => L.T(":n of :total paid by the due date", ("n", Report?.OnTime ?? 0), ("total", Total("confirmed").N));

    // Editing either date by hand drops the preset and makes the range a custom one.
    private bool picking;

    /// <summary>
    /// Called from the From and To change hooks. It skips its work while a preset is filling the
    /// dates.
    /// </summary>
    private void Custom()
    {
        if (picking) return;

        Preset = null;
        // The reset is not awaited because this runs inside synchronous property-change hooks.
        _ = Pager.ResetAsync();
    }

    public Task LoadAsync() => Pager.ReloadAsync();

    /// <summary>
    /// Clears any earlier error, then requests the range as DateOnly values, using the pager's
    /// query with Q replaced by the search text.
    /// </summary>
    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;

        try
        {
            var report = await api.ChallansReportAsync(DateOnly.FromDateTime(From), DateOnly.FromDateTime(To), Pager.Query with { Q = Query }, ct);
            // A request cancelled after its response arrived is dropped, so a stale result cannot
            // overwrite a newer one.
            if (ct.IsCancellationRequested) return;

            // The pager takes the list metadata and the row count before Report is set.
            Pager.Apply(report.List, report.Rows.Count);
            Report = report;
        }
        catch (ApiException e)
        {
            // Only ApiException is turned into an on-screen error; any other exception escapes
            // FetchAsync.
            Error = ApiErrorText.Text(e);
        }
    }

    [ObservableProperty] private string query = "";

    /// <summary>
    /// Every property derived from the report must be listed here, or the view will not refresh it
    /// when a new report arrives.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Rows), nameof(EmptyText), nameof(IssuedFigure), nameof(IssuedSub), nameof(PaidFigure), nameof(PaidSub), nameof(OpenLabel), nameof(OpenFigure), nameof(OpenSub), nameof(ExpiredFigure), nameof(AnyExpired), nameof(ExpiredSub), nameof(DaysFigure), nameof(DaysSub), nameof(Subtitle), nameof(Presets))]
    private ChallansReport? report;

    [ObservableProperty] private string? preset = "this_month";

    /// <summary>
    /// The first day of the current month, paired with today as the default range.
    /// </summary>
    private static DateTime DefaultFrom() => new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

    [ObservableProperty]
    private DateTime from = DefaultFrom();

    [ObservableProperty]
    private DateTime to = DateTime.Today;

    [ObservableProperty] private string? error;

    /// <summary>
    /// Each edit to the search text starts a new paged load.
    /// </summary>
    partial void OnQueryChanged(string value) => Pager.ResetAsync();

    /// <summary>
    /// Editing a date by hand turns the range into a custom one.
    /// </summary>
    partial void OnFromChanged(DateTime value) => Custom();
    partial void OnToChanged(DateTime value) => Custom();

    [RelayCommand]
    private async Task PickPresetAsync(string key)
    {
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        // Without this flag, each of the two date assignments below would clear Preset and start
        // its own reset.
        picking = true;

        if (key == "previous_month")
        {
            // For example, if today is 15 March, the range is 1 February through the last day of
            // February.
            From = month.AddMonths(-1);
            To = month.AddDays(-1);
        }
        else
        {
            // Any key other than "previous_month" selects the current month up to today.
            From = month;
            To = DateTime.Today;
        }

        picking = false;

        // Preset is set only after picking is cleared; setting Preset does not call Custom, so the
        // key is kept.
        Preset = key;
        await Pager.ResetAsync();
    }

    /// <summary>
    /// A challan opens as its printed snapshot.
    /// </summary>
    [RelayCommand]
    private async Task OpenChallanAsync(ChallanReportRow row)
    {
        // Rows without a snapshot ignore the click.
        if (row.C.SnapshotId is not { } snapshot) return;

        try { await DocumentWindow.OpenAsync(Application.Current.MainWindow, printer, snapshot); }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand]
    private async Task OpenStudentAsync(ChallanReportRow row)
    {
        // A new student page is taken from the container, and its student id is set before the
        // shell shows it.
        var page = services.GetRequiredService<StudentViewModel>();
        page.StudentId = row.C.StudentId;
        await services.GetRequiredService<ShellViewModel>().ShowAsync(page);
    }

    [RelayCommand]
    private Task BankAsync() => services.GetRequiredService<ShellViewModel>().OpenAsync("bank");
}

public sealed partial class ChargeLineItem : ObservableObject
{
    /// <summary>
    /// A line can be cancelled only when the caller allows it, the line is active, and nothing has
    /// been paid against it.
    /// </summary>
    public ChargeLineItem(ChargeLine line, bool fine, bool canCancel)
    {
        Line = line;
        IsFine = fine;
        CanCancel = canCancel && line.Status == "active" && line.Paid <= 0m;
        reason = "";
    }

    public ChargeLine Line { get; }

    public bool IsFine { get; }

    /// <summary>
    /// Falls back to the admission number when the class is blank.
    /// </summary>
    public string ClassText => !string.IsNullOrWhiteSpace(Line.Class) ? Line.Class! : Line.AdmissionNo;

    public bool Active => Line.Status == "active";

    /// <summary>
    /// Cancelled takes priority over the payment checks. With an amount of 500, a payment of 200
    /// gives "part" and a payment of 0 gives "due". A zero amount with zero paid counts as "paid".
    /// </summary>
    public string State => !Active ? "cancelled" : Line.Paid >= Line.Amount ? "paid" : Line.Paid > 0 ? "part" : "due";

    public string StateText => State switch
    {
        "cancelled" => L.Instance.Get(IsFine ? "Waived" : "Cancelled"),
        "paid" => L.Instance.Get("Paid"),
        "part" => L.Instance.Get("Part paid"),
        _ => L.Instance.Locale == "ur" ? L.Instance.Get("Due (fee status)") : "Due",
    };

    public bool CanCancel { get; }

    public string CancelHint => L.Instance.Get(IsFine ? "Why the fine is waived (e.g. bank closed on the due date)" : "Why it is cancelled (e.g. student did not go on the trip)");

    public string CancelText => L.Instance.Get(IsFine ? "Waive fine" : "Cancel charge");

    [ObservableProperty] private bool cancelling;
    [ObservableProperty]
    private string reason;
}

public sealed partial class ChargeBatchItem : ObservableObject
{
    /// <summary>
    /// A batch whose source is "late_fee" is a fine. Fine lines take their cancel permission from
    /// canWaive, and all other lines from canAdd.
    /// </summary>
    public ChargeBatchItem(ChargeBatch b, bool canAdd, bool canWaive)
    {
        Batch = b;
        IsFine = b.Source == "late_fee";
        Lines = b.Rows.Select(r => new ChargeLineItem(r, IsFine, IsFine ? canWaive : canAdd)).ToList();
    }

    public ChargeBatch Batch { get; }

    public bool IsFine { get; }

    public IReadOnlyList<ChargeLineItem> Lines { get; }

    [ObservableProperty] private bool expanded;

    /// <summary>
    /// An empty batch shows 0 rather than dividing by zero. For 1 of 3 paid, 33.3 rounds to 33.
    /// </summary>
    public double PaidPercent => Batch.N == 0 ? 0 : Math.Round(Batch.PaidN * 100.0 / Batch.N);

    public string PaidText => L.T(":paid of :n paid", ("paid", Batch.PaidN), ("n", Batch.N));

    public string Meta
    {
        get
        {
            // The due date is parsed with the invariant culture, and shown as received if parsing
            // fails.
            var due = DateOnly.TryParse(Batch.DueOn, System.Globalization.CultureInfo.InvariantCulture, out var d)
                ? d.ToString("dd MMM yyyy", L.Instance.Culture)
                : Batch.DueOn;

            var meta = $"{L.Instance.Get(Batch.Head)} · {L.T("due :date", ("date", due))} · {L.T(":n student(s)", ("n", Batch.N))}";

            // The cancelled count is appended only when positive, and is worded as waived for
            // fines.
            return Batch.CancelledN > 0 ? meta + " · " + L.T(IsFine ? ":n waived" : ":n cancelled", ("n", Batch.CancelledN)) : meta;
        }
    }
}
