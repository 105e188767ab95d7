/*
 * Builds a paged, filterable list of collection entries and wraps each entry in a
 * CollectionEntryRow for display. The pager fetches pages through FetchAsync, and a key built from
 * the period and filters decides whether LoadAsync reloads the current page or resets the list.
 * Changes to the search text and cleared filters also reset the pager. Commands use the service
 * provider to open the students list or the collection summary, and to save the entries as CSV.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

public sealed class CollectionEntryRow(CollectionEntry e)
{
    public CollectionEntry E { get; } = e;

    /// <summary>
    /// The localised method label, with " · " and the reference appended only when the reference is
    /// non-empty.
    /// </summary>
    public string Method => L.Instance.Get(E.MethodLabel) +
        (string.IsNullOrEmpty(E.Reference) ? "" : " · " + E.Reference);

    public string Kind => E.Kind;
    /// <summary>
    /// Any kind other than "payment" or "refund" gets the reversal icon here, and the reversal text
    /// below.
    /// </summary>
    public string KindIcon => E.Kind switch
    {
        "payment" => "arrow-down-left",
        "refund" => "arrow-up-right",
        _ => "arrow-counter-clockwise",
    };
    public string KindText => E.Kind switch
    {
        "payment" => L.Instance.Get("Payment"),
        "refund" => L.T("Refund of :receipt", ("receipt", E.OriginalReceipt)),
        _ => L.T("Reversal of :receipt", ("receipt", E.OriginalReceipt)),
    };

    public string Amount => Pkr.Format(E.SignedAmount);
    /// <summary>
    /// True for every kind except "payment", so both refunds and reversals count as returned.
    /// </summary>
    public bool Returned => E.Kind != "payment";
}

/// <summary>
/// The payments, refunds and reversals behind one collection figure, optionally narrowed by method, kind and cashier.
/// Entries are paged and searchable; the list can go back to the collection summary or be saved as CSV.
/// </summary>
public sealed partial class CollectionEntriesViewModel : ReportPeriodPage
{
    private readonly IServiceProvider services;

    public CollectionEntriesViewModel(DraraRixApi api, IServiceProvider services) : base(api, "today")
    {
        this.services = services;
        // The pager calls FetchAsync for every reset and reload, so all loading goes through that
        // one method.
        Pager = new ListPager(FetchAsync);
    }

    public override string Title => "Collection entries";
    public override string Subtitle => "The receipts, refunds and reversals behind the figure";

    public override IReadOnlyList<PageAction> Actions =>
    [
        new("Back to summary", "arrow-left", BackToSummaryCommand),
        new("CSV", "file-csv", CsvCommand),
    ];

    protected override IReadOnlyList<string> PresetKeys =>
        ["today", "yesterday", "this_week", "this_month", "previous_month", "this_year", "session"];

    [ObservableProperty] public partial string? Method { get; set; }
    [ObservableProperty] public partial string? Kind { get; set; }
    [ObservableProperty] public partial string? CashierId { get; set; }
    [ObservableProperty] public partial CollectionEntries? Report { get; set; }
    [ObservableProperty]
    public partial string Search { get; set; } = "";

    partial void OnSearchChanged(string value) => _ = Pager.ResetAsync();

    /// <summary>
    /// An empty property name tells bindings that every property changed, so Rows, Sum, SumText,
    /// Meta and Filters are read again from the new report.
    /// </summary>
    partial void OnReportChanged(CollectionEntries? value) => OnPropertyChanged(string.Empty);

    public ListPager Pager { get; }
    public ReportMetaView? Meta => Report is null ? null : new(Report.Meta);
    public IReadOnlyList<CollectionEntryRow> Rows => Report?.Rows.Select(r => new CollectionEntryRow(r)).ToList() ?? [];
    /// <summary>
    /// The singular form is used when the absolute count is 1, so a count of -1 also reads "entry".
    /// The "(all pages)" note is added only when the list has more than one page.
    /// </summary>
    public string SumText => Report is null ? "" :
        L.T(Math.Abs(Report.Count) == 1 ? "Net of :n entry" : "Net of :n entries", ("n", Report.Count)) +
        (Report.List.Pages > 1 ? " " + L.Instance.Get("(all pages)") : "");
    public string Sum => Report is null ? "" : Pkr.Format(Report.Sum);

    /// <summary>
    /// Only the active filters produce pills, because OfType drops the nulls. The method pill shows
    /// the name from the report's filter metadata and falls back to the raw key. The cashier pill
    /// shows only the metadata name.
    /// </summary>
    public IReadOnlyList<ReportPill> Filters => new ReportPill?[]
    {
        Kind is { } k ? new("kind", L.Instance.Get("Type") + ": " +
            L.Instance.Get(k switch { "payment" => "Payment", "refund" => "Refund", _ => "Reversal" }), true) : null,
        Method is { } m ? new("method", L.Instance.Get("Method") + ": " + (Report?.Meta.Filters.GetValueOrDefault("method") ?? m), true) : null,
        CashierId is { } c ? new("cashier", L.Instance.Get("Cashier") + ": " + Report?.Meta.Filters.GetValueOrDefault("cashier"), true) : null,
    }.OfType<ReportPill>().ToList();

    /// <summary>
    /// The search text is left out of this key, since changes to the search already reset the
    /// pager.
    /// </summary>
    private string ShownKey => string.Join("|", Query.Preset, Query.From, Query.To, Method, Kind, CashierId);

    /// <summary>
    /// If the period and filters match what is shown, the current page is reloaded; otherwise the
    /// pager goes back to the first page.
    /// </summary>
    public override Task LoadAsync() => ShownKey == _shownKey ? Pager.ReloadAsync() : Pager.ResetAsync();

    private string? _shownKey;

    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            // The key is captured before the await, so it records what was requested even if the
            // filters change during the call.
            var key = ShownKey;
            var e = await Api.CollectionEntriesAsync(Query, Method, Kind, CashierId, Pager.Query with { Q = Search }, ct);
            // A cancelled fetch returns without changing any state, so a superseded request cannot
            // overwrite newer results.
            if (ct.IsCancellationRequested) return;
            _shownKey = key;
            Shown(e.Meta.Period);
            Pager.Apply(e.List, e.Rows.Count);
            Report = e;
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    [RelayCommand]
    private Task ClearFilterAsync(string? key)
    {
        // Any key other than "kind" or "method" clears the cashier, including a null key.
        if (key == "kind") Kind = null;
        else if (key == "method") Method = null;
        else CashierId = null;
        return Pager.ResetAsync();
    }

    [RelayCommand]
    private async Task OpenStudentAsync(CollectionEntryRow row)
    {
        var list = services.GetRequiredService<StudentsViewModel>();
        await services.GetRequiredService<ShellViewModel>().ShowAsync(list);
        // The search query is set only after the students page has been shown.
        list.Query = row.E.AdmissionNo;
    }

    [RelayCommand]
    private async Task BackToSummaryAsync()
    {
        var summary = services.GetRequiredService<CollectionReportViewModel>();
        // The dates are passed as yyyy-MM-dd strings, or null when not set.
        summary.UsePeriod(Preset, From?.ToString("yyyy-MM-dd"), To?.ToString("yyyy-MM-dd"));
        await services.GetRequiredService<ShellViewModel>().ShowAsync(summary);
    }

    [RelayCommand]
    private async Task CsvAsync()
    {
        try
        {
            // The hyphens are removed from both ends of the period, which are then joined with
            // "-". The name is "entries" when no report is loaded.
            var stamp = Report is null ? "entries"
                : Report.Meta.Period.From.Replace("-", "") + "-" + Report.Meta.Period.To.Replace("-", "");
            await ReportText.SaveCsvAsync("collection-entries-" + stamp + ".csv",
                () => Api.CollectionEntriesCsvAsync(Query, default));
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }
}
