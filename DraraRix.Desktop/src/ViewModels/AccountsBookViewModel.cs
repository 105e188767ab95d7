/*
 * Shows a cash or bank book for a date range, with opening, in, out and closing figures, line
 * items and quick date presets. LoadAsync stores the requested range, and a ListPager calls back
 * into FetchAsync, which queries the API with the pager's paging state plus the search text.
 * Setting Data triggers OnDataChanged, which rebuilds Lines and Presets, writes the server's
 * resolved range back into From and To, and raises change notifications for every derived display
 * property. Changing Book reloads the same range, and saving an opening balance records a voucher
 * and then reloads.
 */
using System.Collections.ObjectModel;
using System.Threading;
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
/// Cash or bank movement for a date range, with a running balance.
/// </summary>
public sealed partial class AccountsBookViewModel(
    DraraRixApi api, DocumentPrinter printer, IServiceProvider services) : ObservableObject, IPage
{
    public string Key => "accounts-book";
    /// <summary>
    /// Any Book value other than "bank" gives the cash title, matching IsCash.
    /// </summary>
    public string Title => Book == "bank" ? "Bank book" : "Cash book";
    public string Subtitle => Data is not { } d ? ""
        : L.T(":from – :to · fees, expenses, income and transfers, with a running balance",
            ("from", AccountsFormat.D(d.From, "d MMM yyyy")), ("to", AccountsFormat.D(d.To, "d MMM yyyy")));

    public IReadOnlyList<PageAction> Actions => [
        new PageAction("Income & expenses", "arrow-left", BackCommand),
        new PageAction("Print", "printer", PrintCommand),
    ];

    [ObservableProperty] private AccountsBookPage? _data;
    [ObservableProperty] private string? _error, _status;
    [ObservableProperty] private bool _busy;

    public ObservableCollection<BookLineItem> Lines { get; } = [];
    public ObservableCollection<AccountsPreset> Presets { get; } = [];

    /// <summary>"cash" or "bank".</summary>
    [ObservableProperty]
    private string _book = "cash";

    // ------------------------------------------------------------- the dates
    [ObservableProperty] private DateTime? _from;
    [ObservableProperty] private DateTime? _to;

    private ListPager? _pager;

    /// <summary>
    /// The pager is created on first use, with FetchAsync as the callback it runs for each reset or
    /// reload.
    /// </summary>
    public ListPager Pager => _pager ??= new ListPager(FetchAsync);

    [ObservableProperty] private string _query = "";
    private (string From, string To) _range;
    private string? _shown;

    /// <summary>
    /// Any edit to the search text sends the pager back to a fresh fetch with the new text; the
    /// returned task is not awaited.
    /// </summary>
    partial void OnQueryChanged(string value) => Pager.ResetAsync();
    public string EmptyText => L.Instance.Get(string.IsNullOrWhiteSpace(Query)
        ? "Nothing came in or went out in these dates." : "No lines match this search.");

    public bool IsCash => Book != "bank";
    public string OpeningFigure => Data is not { } d ? "" : AccountsFormat.N(d.Data.Opening);
    public string OpeningOn => Data is not { } d ? "" : L.T("on :date", ("date", AccountsFormat.D(d.From, "d MMM yyyy")));
    public string FromText => Data is not { } d ? "" : AccountsFormat.D(d.From, "d MMM yyyy");
    public string InFigure => Data is not { } d ? "" : "+ " + AccountsFormat.N(d.Data.In);
    public string OutFigure => Data is not { } d ? "" : "− " + AccountsFormat.N(d.Data.Out);
    public string ClosingFigure => Data is not { } d ? "" : AccountsFormat.Rs(d.Data.Closing);
    /// <summary>
    /// True only when a page is loaded and its closing figure is below zero.
    /// </summary>
    public bool ClosingNegative => Data?.Data is { Closing: < 0 };
    public string ClosingSub => Data is not { } d ? ""
        : L.T(IsCash ? "should be in the cash box on :date" : "should match the bank statement on :date",
            ("date", AccountsFormat.D(d.To, "d MMM")));
    public string ClosingLabel => Data is not { } d ? ""
        : $"{L.Instance.Get("Closing balance")} · " + AccountsFormat.D(d.To, "d MMM yyyy");
    public string TotalIn => Data is not { } d ? "" : AccountsFormat.N(d.Data.In);
    public string TotalOut => Data is not { } d ? "" : AccountsFormat.N(d.Data.Out);
    public string TotalClosing => Data is not { } d ? "" : AccountsFormat.N(d.Data.Closing);

    public bool NoLines => Data is not null && Lines.Count == 0;

    public string Footnote
        => L.Instance.Get(IsCash
                ? "Cash fee receipts are one line per day; open the Report Center for each receipt."
                : "Bank challans, transfers, cheques and online payments are one line per day.")
           + " " + L.Instance.Get("A negative balance usually means an opening balance or a receipt is missing.");

    /// <summary>
    /// Offered only when the server says recording is allowed and the book has no opening balance
    /// yet.
    /// </summary>
    public bool OfferOpening => Data is { CanRecord: true, Data.HasOpening: false };
    public string OpeningHint => L.Instance.Get(IsCash
        ? "Enter the cash in the box on the day you began, once. Everything after is counted automatically."
        : "Enter the bank balance on the day you began, once. Everything after is counted automatically.");

    [ObservableProperty]
    private DateTime? _openingDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private string _openingAmount = "";
    public DateTime Today => DateTime.Today;

    // ------------------------------------------------------------------ data

    public Task LoadAsync() => LoadAsync(
        From is { } f ? AccountsFormat.Ymd(f) : null,
        To is { } t ? AccountsFormat.Ymd(t) : null);

    private Task LoadAsync(string? from, string? to)
    {
        // The pager's callback takes no range, so the range is kept here for FetchAsync to read.
        _range = (from!, to!);
        // _shown holds the book and range the server last returned, so the same book and range
        // reload in place while any change resets paging. A request with empty dates will not
        // match a stored server range, so it resets.
        return _shown == $"{Book}|{from}|{to}" ? Pager.ReloadAsync() : Pager.ResetAsync();
    }

    private async Task FetchAsync(CancellationToken ct)
    {
        // Clears any earlier error so a successful fetch leaves none behind.
        Error = null;
        try
        {
            var data = await api.AccountsBookAsync(Book, _range.From, _range.To, Pager.Query with { Q = Query }, ct);
            // A newer fetch cancelled this one, so its result is dropped rather than overwriting
            // newer data.
            if (ct.IsCancellationRequested) return;
            // Built from the server's From and To, which can differ from the requested range.
            _shown = $"{Book}|{data.From}|{data.To}";
            // Paging counts are applied only when the response carries list information.
            if (data.List is { } page) Pager.Apply(page, data.Data.Lines.Count);
            Data = data;
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    partial void OnDataChanged(AccountsBookPage? value)
    {
        // Lines and Presets are cleared even when the new value is null, so a cleared page shows
        // nothing stale.
        Lines.Clear();
        Presets.Clear();
        if (value is not null)
        {
            string? previousDate = null;
            foreach (var line in value.Data.Lines)
            {
                // The flag is true when a line has the same date as the one before it. For
                // example, dates X, X, Y give false, true, false.
                Lines.Add(new BookLineItem(line, previousDate == line.Date));
                previousDate = line.Date;
            }

            var from = AccountsFormat.Parse(value.From);
            var to = AccountsFormat.Parse(value.To);
            // Writes the range the server actually used back to the date pickers.
            From = from;
            To = to;

            var today = DateTime.Today;
            var monthStart = new DateTime(today.Year, today.Month, 1);
            var lastMonthStart = monthStart.AddMonths(-1);
            // "Last month" runs from the first of the previous month to the day before this
            // month's first.
            foreach (var (label, start, end) in new[]
                     {
                         ("Today", today, today),
                         ("This month", monthStart, today),
                         ("Last month", lastMonthStart, monthStart.AddDays(-1)),
                     })
            {
                // The value is "start|end", which PresetAsync splits. A preset is marked selected
                // only when both ends match the shown range exactly.
                Presets.Add(new AccountsPreset(label, AccountsFormat.Ymd(start) + "|" + AccountsFormat.Ymd(end), null)
                {
                    Selected = AccountsFormat.Ymd(start) == value.From && AccountsFormat.Ymd(end) == value.To,
                });
            }
        }

        // These properties are computed from Data or Book and have no change events of their own,
        // so each is raised by name here.
        foreach (var name in new[]
                 {
                     nameof(Title), nameof(Subtitle), nameof(IsCash), nameof(OpeningFigure), nameof(OpeningOn),
                     nameof(FromText), nameof(InFigure), nameof(OutFigure), nameof(ClosingFigure),
                     nameof(ClosingNegative), nameof(ClosingSub), nameof(ClosingLabel), nameof(TotalIn),
                     nameof(TotalOut), nameof(TotalClosing), nameof(NoLines), nameof(Footnote),
                     nameof(OfferOpening), nameof(OpeningHint), nameof(EmptyText),
                 })
            OnPropertyChanged(name);
    }

    [RelayCommand]
    private Task PresetAsync(AccountsPreset p)
    {
        // Value is expected to be "start|end": parts[0] is the start and parts[1] is the end.
        var parts = p.Value.Split('|');
        Status = null;
        return LoadAsync(parts[0], parts[1]);
    }

    [RelayCommand]
    private Task ShowAsync()
    {
        Status = null;
        return LoadAsync();
    }

    partial void OnBookChanged(string value)
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsCash));
        // Before the first load there is nothing to refresh, so only the title and IsCash are
        // updated.
        if (Data is not null) { Status = null; _ = LoadAsync(); /* same range, other movements */ }
    }
    [RelayCommand] private Task BackAsync() => services.GetRequiredService<ShellViewModel>().OpenAsync("accounts");
    [RelayCommand] private Task PrintAsync() => PrintBookAsync();

    /// <summary>Report Center for the whole book.</summary>
    public async Task<DocumentWindow?> PrintBookAsync()
    {
        // Returns null when nothing is loaded yet or when the server call fails.
        if (Data is not { } d) return null;
        Error = null;
        try
        {
            var doc = await api.PrintAccountsBookAsync(Book, d.From, d.To);
            return await AccountsFormat.OpenDocumentAsync(printer, doc);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); return null; }
    }

    /// <summary>
    /// Lines without an Id have no voucher to print, so the command does nothing for them.
    /// </summary>
    [RelayCommand] private Task VoucherAsync(BookLineItem l) => l.Line.Id is { } id ? PrintVoucherAsync(id) : Task.CompletedTask;

    private async Task PrintVoucherAsync(string id)
    {
        Error = null;
        try
        {
            var doc = await api.PrintVoucherAsync(id);
            await AccountsFormat.OpenDocumentAsync(printer, doc);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    // --------------------------------------------------- the opening balance
    [RelayCommand]
    private async Task SaveOpeningAsync()
    {
        // Busy stays true until the finally block, whether the save succeeds or fails.
        Error = null; Status = null; Busy = true;
        try
        {
            // Method is the current Book, so the opening balance is recorded against the cash or
            // bank book being viewed.
            var saved = await api.RecordVoucherAsync(new NewVoucher(
                Kind: "opening", Amount: AccountsFormat.Amount(OpeningAmount),
                EntryDate: AccountsFormat.Ymd(OpeningDate ?? DateTime.Today), Party: null, Method: Book));
            // The amount is cleared and the book reloaded, so OfferOpening is recomputed from
            // fresh data.
            OpeningAmount = "";
            await LoadAsync();
            // The server's confirmation is set after the reload, so it is the status left on
            // screen.
            Status = L.Error(saved.Message, saved.Template, saved.Args);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }
}
