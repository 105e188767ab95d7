/*
 * Loads the Cashier Closing report for the chosen period preset, which defaults to "today", and
 * turns it into display text. CashierClosingViewModel fetches the report through the API and
 * stores it in Report. Each drawer record is then wrapped in a CashierClosingRow, which formats
 * times at UTC+5 and amounts with Pkr. Rows builds new row objects on every read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One cash-drawer session on the Cashier Closing report.</summary>
public sealed class CashierClosingRow
{
    /// <summary>
    /// Fixed UTC+5 offset, so displayed times do not depend on the machine's time zone.
    /// </summary>
    private static readonly TimeSpan Pk = TimeSpan.FromHours(5);

    public CashierClosingRow(Drawer d) => D = d;

    public Drawer D { get; }

    public string Opened => D.OpenedAt.ToOffset(Pk)
        .ToString("dd MMM hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);

    public string Closed => D.ClosedAt is { } c
        ? c.ToOffset(Pk).ToString("hh:mm tt", System.Globalization.CultureInfo.InvariantCulture)
        : "";

    public bool IsOpen => D.ClosedAt is null;
    /// <summary>
    /// Falls back to plain "Open" when the lookup returns its key unchanged.
    /// </summary>
    public string OpenText => L.Instance.Get("Open (drawer status)") is var v && v != "Open (drawer status)"
        ? v : "Open";
    public string Float => Pkr.Format(D.OpeningFloat);
    public string CashIn => Pkr.Format(D.CashIn);
    public string CashReceipts => L.T(":n receipts", ("n", D.CashReceipts));
    /// <summary>
    /// Zero shows a dash; otherwise a minus sign is prefixed, so 1500 becomes "−" plus the
    /// formatted 1500.
    /// </summary>
    public string CashOut => D.CashOut == 0m ? "—" : "−" + Pkr.Format(D.CashOut);
    public string Expected => Pkr.Format(D.Expected);
    public string Counted => D.Counted is { } c ? Pkr.Format(c) : "—";

    /// <summary>Over, short or balanced by the drawer's difference; "none" when
    /// there is no difference yet.</summary>
    public string State => D.Difference switch
    {
        > 0 => "over",
        < 0 => "short",
        0 => "balanced",
        _ => "none",
    };

    /// <summary>
    /// The short case negates the difference so the amount reads positive: −200 shows as "Short"
    /// with 200. A null difference falls through to a dash.
    /// </summary>
    public string DifferenceText => D.Difference switch
    {
        > 0 => L.T("Over :amount", ("amount", Pkr.Format(D.Difference!.Value))),
        < 0 => L.T("Short :amount", ("amount", Pkr.Format(-D.Difference.Value))),
        0 => L.Instance.Get("Balanced"),
        _ => "—",
    };

    /// <summary>The first line of the closing note, shown only when the drawer
    /// is over or short.</summary>
    public string Note => D.Difference is null or 0 || D.Notes is not { } n ? "" : n.Split('\n')[0];

    public string HandedTo => D.HandedOverTo ?? "—";
}

/// <summary>
/// Cashier Closing — expected against counted cash, one row per drawer session.
/// </summary>
public sealed partial class CashierClosingViewModel : ReportPeriodPage
{
    [ObservableProperty] private CashierClosingReport? _report;
    private string _generated = "";

    public CashierClosingViewModel(DraraRixApi api) : base(api, "today") { }

    public override string Title => "Cashier closing";
    public override string Subtitle => "Expected vs counted cash per drawer session";
    protected override IReadOnlyList<string> PresetKeys => ["today", "yesterday", "this_week", "this_month"];

    public string Line => Report is not { } r ? ""
        : $"{r.Campus} · {ReportText.Period(r.Period.Label)} · PKR · {L.T("generated :time", ("time", _generated))} · " +
          L.Instance.Get("live from the campus ledger");

    public IReadOnlyList<CashierClosingRow> Rows =>
        Report?.Rows.Select(d => new CashierClosingRow(d)).ToList() ?? [];

    /// <summary>
    /// An empty property name tells bindings that every property changed, so Line, Rows and the
    /// rest are re-read.
    /// </summary>
    partial void OnReportChanged(CashierClosingReport? value) => OnPropertyChanged(string.Empty);

    public override async Task LoadAsync()
    {
        // Clears any earlier error; if the call throws ApiException, Report keeps its previous
        // value.
        Error = null;
        try
        {
            var report = await Api.CashierClosingReportAsync(Query);
            // Set before Report so that the Line rebuilt by the change notification shows the new
            // time.
            _generated = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(5))
                .ToString("dd/MM/yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);
            Report = report;
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }
}
