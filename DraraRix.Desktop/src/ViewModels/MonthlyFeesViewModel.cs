/*
 * Loads one month's fee summary from the API and turns it into header figures, a month bar and one
 * MonthlyRow per section, then runs the raise, issue and print commands for that month. LoadAsync
 * fetches by Month; assigning Data runs OnDataChanged, which rebuilds Rows, refills the issue form
 * defaults and announces every computed header property. Raise and issue call the API and then
 * reload, so the figures shown always come from the server after each change. Issuing keeps the
 * returned snapshot list in PrintBatch for PrintNow, and picking another month clears that batch
 * and the status line before reloading.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// One list, top to bottom: the whole monthly story. The month's totals across
/// the top (raised · on challan · paid · to collect), then every section that
/// has students with what the month holds for it — raised, how many payment
/// challans/vouchers were printed vs how many are confirmed, what came in.
/// Open it any month from the bar.
/// </summary>
public sealed partial class MonthlyFeesViewModel(
    DraraRixApi api,
    IServiceProvider services) : ObservableObject, IPage
{
    [ObservableProperty]
    private MonthlyFees? _data;

    [ObservableProperty]
    private string? _month;            // the month under view (yyyy-MM)

    [ObservableProperty]
    private DateTime? _dueOn;          // due date for the challans to issue

    [ObservableProperty]
    private DateTime? _validUntil;     // valid-until date

    [ObservableProperty]
    private string _lateFee = "0";

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string? _status;

    [ObservableProperty]
    private bool _busy;

    /// <summary>
    /// Cleared when a month is picked and at the start of each issue, and set only when an issue
    /// returns snapshots, so PrintNow can only reprint the latest issue's batch.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string>? _printBatch;  // the snapshots the last issue froze

    public string Key => "monthly";
    public string Title => "Monthly fees & challans";
    public string Subtitle => L.T(":month · raise the month’s dues, then print challans class by class — nothing is ever charged twice",
        ("month", MonthName("MMMM yyyy")));

    public IReadOnlyList<PageAction> Actions =>
    [
        new("Challans issued vs confirmed", "receipt",
            ChallansReportCommand, false)
    ];

    public ObservableCollection<MonthlyRow> Rows { get; } = [];

    /// <summary>The scroll-able month bar.</summary>
    public IReadOnlyList<MonthPill> Months =>
        Data?.Months.Select(m => Pill(m)).ToList() ?? [];

    /// <summary>
    /// Falls back from the loaded month to the requested one to the current month; Parse turns an
    /// unreadable value into today.
    /// </summary>
    private DateTime Current =>
        Parse(Data?.Month ?? Month ?? DateTime.Today.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));

    private string MonthName(string format) =>
        Current.ToString(format, L.Instance.Culture);

    private static DateTime Parse(string ym) =>
        DateTime.TryParseExact(ym, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d : DateTime.Today;

    /// <summary>
    /// Removes any "Rs " that Pkr.Format adds, so table cells show the bare figure while the header
    /// figures keep it.
    /// </summary>
    internal static string N(decimal v) => Pkr.Format(v).Replace("Rs ", "");

    /// <summary>
    /// A zero or negative base gives 0 instead of dividing by zero, and the result is capped at
    /// 100. Example: 1 of 8 is 12.5, which rounds away from zero to 13; 1,200 paid of 1,000 raised
    /// shows 100.
    /// </summary>
    internal static double Pct(decimal a, decimal b) => b <= 0 ? 0 : Math.Min(100, (double)Math.Round(a / b * 100, MidpointRounding.AwayFromZero));

    private MonthlyTotals? T => Data?.Totals;

    // ---------- header figures ----------

    public string RaisedLabel => L.T("Raised for :month", ("month", MonthName("MMMM"))).ToUpper(L.Instance.Culture);
    /// <summary>
    /// Before the first load T is null and each header figure is blank.
    /// </summary>
    public string? RaisedFigure => T is null ? "" : Pkr.Format(T.Raised);
    public string? RaisedSub => T is null ? ""
        : L.T(":raised of :students students · plan :plan", new("raised", T.RaisedStudents.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)), new("students", T.Students.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)), new("plan", Pkr.Format(T.Expected)));
    public string? ConcessionFigure => T is null ? "" : Pkr.Format(T.Concession);
    public string? OnChallanFigure => T is null ? "" : T.OnChallan.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
    public string? OnChallanSub => T is null ? "" : L.T("of :n billed students", ("n", T.RaisedStudents.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)));
    public string? PaidFigure => T is null ? "" : Pkr.Format(T.Paid);
    public double PaidPercent => T is null ? 0 : Pct(T.Paid, T.Raised);
    public string? ToCollectFigure => T is null ? "" : Pkr.Format(T.Raised - T.Paid);

    // ---------- the month's section (above the section list) ----------

    public bool RaisedAll => T is not null && T.Students > 0 && T.RaisedStudents >= T.Students;
    public string? RaiseTitle => L.T("Raise :month dues", ("month", MonthName("MMMM")));
    /// <summary>
    /// Both permissions come from the server response and stay false until a month has loaded.
    /// </summary>
    public bool CanRaise => Data?.CanRaise ?? false;
    public bool CanIssue => Data?.CanIssue ?? false;

    // ---------- the "section by section" header ----------

    public string SectionsText => L.T(":n section(s) with students", ("n", Rows.Count));
    public string? TotalStudents => T is null ? "" : T.Students.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
    public string? TotalRaised => T is null ? "" : N(T.Raised);
    public string? TotalChallans => T is null ? "" : $"{T.OnChallan} / {T.RaisedStudents}";
    public string? TotalPaid => T is null ? "" : N(T.Paid);

    // ---------- data ----------

    public async Task LoadAsync()
    {
        // Cleared first so an earlier failure's message does not outlive a successful load.
        Error = null;
        try
        {
            // On the first load Month can be null and the server picks the month; copying
            // Data.Month back keeps later loads and the selected pill on that month.
            var d = await api.MonthlyFeesAsync(Month);
            Data = d;   // OnDataChanged rebuilds the rows
            Month = Data.Month;
        }
        catch (ApiException e)
        { Error = ApiErrorText.Text(e); }
    }

    /// <summary>Re-read any month from the bar.</summary>
    [RelayCommand]
    private async Task PickMonthAsync(string ym)
    {
        // Set before LoadAsync because LoadAsync requests whatever Month holds.
        Month = ym;
        Status = null;      // a leftover raised/issued line would linger after you've moved on
        PrintBatch = null;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task RaiseAsync()
    {
        if (Data is null) return;
        Error = Status = null;
        Busy = true;
        try
        {
            // Reloads after raising so totals and rows show the new dues; LoadAsync catches its
            // own API errors, so the raise message is still shown if only the reload fails.
            var res = await api.RaiseMonthAsync(Data.Month);
            await LoadAsync();
            Status = L.Error(res.Message, res.Template, res.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task IssueAsync(MonthlyRow row)
    {
        Error = Status = null;
        PrintBatch = null;
        // Due date: the user's pick, else the server default, else seven days from today.
        var due = DueOn ?? Day(Data?.DefaultDue) ?? DateTime.Today.AddDays(7);
        // Valid-until: the user's pick, else the server default, else ten days after the chosen
        // due date.
        var validUntil = ValidUntil ?? Day(Data?.DefaultValid) ?? due.AddDays(10);
        // Blank text counts as 0; text that does not parse as an invariant number is sent as -1.
        // Example: "1,500" parses to 1500, "abc" becomes -1.
        var late = decimal.TryParse(string.IsNullOrWhiteSpace(LateFee) ? "0" : LateFee.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var l) ? l : -1;
        Busy = true;
        try
        {
            // Dates go to the API as DateOnly, so any time of day is dropped.
            var res = await api.IssueSectionChallansAsync(row.R.Id,
                DateOnly.FromDateTime(due), DateOnly.FromDateTime(validUntil), late);
            await LoadAsync();
            // Each part's localized message is joined with " · " plus a closing period, so parts
            // "A" and "B" give "A · B."; with no parts the plain message is used.
            Status = res.Parts.Count > 0 ? string.Join(" · ", res.Parts.Select(p => L.Error(p.Message, p.Template, p.Args))) + "." : res.Message;
            if (res.Snapshots.Count > 0) PrintBatch = res.Snapshots;
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task PrintNowAsync()
    {
        // Returns silently when no issue has produced snapshots.
        if (PrintBatch is not { Count: > 0 }) return;
        try
        {
            var owner = Application.Current?.MainWindow;
            // Fetches the frozen challans for the saved snapshots before opening the print window;
            // the owner may be null when there is no main window.
            var frozen = await api.ChallanBatchAsync(PrintBatch);
            ChallanPrintWindow.Open(owner, api, frozen);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    /// <summary>Print all challans for a section (all students in that section).</summary>
    public async Task<ChallanPrintWindow?> PrintSectionAsync(MonthlyRow row)
    {
        Error = null;
        try
        {
            // The month falls back to Month and then to an empty string when neither is set.
            var frozen = await api.SectionChallansAsync(row.R.Id, Data?.Month ?? Month ?? "");
            // No window opens for a section with no challans this month; callers get null.
            if (frozen.Count == 0) return null;
            return ChallanPrintWindow.Open(Application.Current?.MainWindow, api, frozen);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); return null; }
    }

    [RelayCommand] private Task PrintAsync(MonthlyRow row) => PrintSectionAsync(row);

    /// <summary>
    /// Resolved from the container on each use instead of being held from construction.
    /// </summary>
    private ShellViewModel Shell => services.GetRequiredService<ShellViewModel>();

    [RelayCommand]
    private Task DefaultersAsync() => Shell.ShowAsync(services.GetRequiredService<DefaultersViewModel>());

    [RelayCommand]
    private Task ConcessionsAsync() => Shell.OpenAsync("concessions");

    [RelayCommand]
    private Task ChargesAsync() => Shell.OpenAsync("charges");

    // Challans issued vs confirmed.
    [RelayCommand]
    private Task ChallansReportAsync() =>
        Shell.ShowAsync(services.GetRequiredService<ChallansReportViewModel>());

    /// <summary>
    /// Selected only for the month currently loaded in Data.
    /// </summary>
    private MonthPill Pill(string m) =>
        new(m, Parse(m).ToString("MMM yyyy", L.Instance.Culture), m == Data?.Month);

    /// <summary>
    /// Null or malformed text gives null, so callers fall through to their next default.
    /// </summary>
    private static DateTime? Day(string? ymd) =>
        DateTime.TryParseExact(ymd, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    // ---------- derived after each load ----------

    partial void OnDataChanged(MonthlyFees? value)
    {
        // Cleared even when value is null, so an earlier month's rows do not remain.
        Rows.Clear();
        if (value is not null)
        {
            // Each row receives the page-level issue permission; MonthlyRow also needs billed
            // students and students still to issue before it enables its button.
            foreach (var row in value.Rows)
                Rows.Add(new MonthlyRow(row, value.CanIssue));

            // Server defaults replace the user's picks on every load; when the server sends none
            // or a malformed date, the earlier pick is kept. The late fee is always reset, and a
            // default of zero or less shows "0".
            DueOn = Day(value.DefaultDue) ?? DueOn;
            ValidUntil = Day(value.DefaultValid) ?? ValidUntil;
            LateFee = value.DefaultLate > 0 ? value.DefaultLate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "0";
        }
        // These properties read Data, but only Data itself raises change notifications, so each
        // one is announced here; a new header property must be added to this list or its binding
        // will go stale.
        foreach (var p in new[]
        {
            nameof(Subtitle), nameof(Months), nameof(RaisedLabel), nameof(RaisedFigure), nameof(RaisedSub),
            nameof(ConcessionFigure), nameof(OnChallanFigure), nameof(OnChallanSub), nameof(PaidFigure),
            nameof(PaidPercent), nameof(ToCollectFigure), nameof(RaisedAll), nameof(RaiseTitle),
            nameof(CanRaise), nameof(CanIssue), nameof(SectionsText), nameof(TotalStudents),
            nameof(TotalRaised), nameof(TotalChallans), nameof(TotalPaid)
        }) OnPropertyChanged(p);
    }
}
