/*
 * Backs a page that shows one month of accounts (an income statement, cash and bank balances, a
 * trend chart, a spend breakdown and a paged, searchable voucher list) and also records, voids,
 * prints and opens the bills of vouchers and edits heads of account. LoadAsync fetches the
 * overview for Month and Kind into Data. OnDataChanged then rebuilds the chart, spend, filter and
 * head-option collections and raises change notices for every computed property. After that, the
 * pager pulls the voucher page through FetchVouchersAsync. Month navigation, filter chips and a
 * successful save all set Month or Kind and then call LoadAsync. HeadsOpen switches the same
 * object into a heads-of-account view, where LoadAsync loads heads instead.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using static DraraRix.Desktop.Support.L;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Income &amp; expenses (web: <c>/accounts</c>). One view over a (kind, month) slice
/// of the vouchers. Reversing a voucher is not an option: a mistaken entry is voided.
/// </summary>
public sealed partial class AccountsViewModel(DraraRixApi api, DocumentPrinter printer, IServiceProvider services) :
    ObservableObject, IPage
{
    public string Key => "accounts";
    /// <summary>
    /// Title, Subtitle and Actions are computed from HeadsOpen, so OnHeadsOpenChanged raises their
    /// change notices by hand.
    /// </summary>
    public string Title => HeadsOpen ? "Account heads" : "Income & expenses";
    /// <summary>
    /// The month is turned into a date by appending "-01" before it is formatted; the subtitle is
    /// empty until Data has loaded.
    /// </summary>
    public string Subtitle => HeadsOpen
        ? "The names expenses and other income are filed under. Fee heads are set in Settings → Fees."
        : Data is { } d ? T(":month · fees, other income and every rupee spent, with the bill attached",
            ("month", AccountsFormat.D(d.Month + "-01", "MMMM yyyy"))) : "";

    /// <summary>
    /// A fresh list is built on every read, so the header only updates when Actions is notified.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => HeadsOpen
        ? [new("Income & expenses", "arrow-left", CloseHeadsCommand)]
        : [new("Statement", "chart-pie-slice", StatementCommand)];

    /// <summary>Month to show, "yyyy-MM". Empty → the backend's current month.</summary>
    public string? Month { get; set; }
    /// <summary>Show only one kind of voucher; null shows them all.</summary>
    public string? Kind { get; set; }

    /// <summary>
    /// Assigning Data runs OnDataChanged, which rebuilds the derived collections.
    /// </summary>
    [ObservableProperty] private AccountsOverview? _data;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _headsOpen;
    [ObservableProperty] private string _query = "";
    /// <summary>
    /// Key of the voucher page last applied, written as "yyyy-MM|kind". A null Kind leaves the key
    /// ending in a bar. LoadAsync compares it with the freshly loaded slice.
    /// </summary>
    private string? _vouchersShown;
    /// <summary>
    /// Id of the voucher recorded last, so its row can be marked. Month arrows clear it, but
    /// OpenMonth and the filters keep it.
    /// </summary>
    private string? _justSaved;

    private ListPager? _pager;
    /// <summary>
    /// Created on first use with FetchVouchersAsync as the fetch callback, so the pager cannot
    /// fetch anything before Data exists.
    /// </summary>
    public ListPager Pager => _pager ??= new(FetchVouchersAsync);

    public ObservableCollection<TrendItem> Trend { get; } = [];
    public ObservableCollection<SpendItem> Spend { get; } = [];
    public ObservableCollection<VoucherItem> Vouchers { get; } = [];
    public ObservableCollection<AccountsPreset> Filters { get; } = [];
    public ObservableCollection<HeadOption> ExpenseHeads { get; } = [];
    public ObservableCollection<HeadOption> IncomeHeads { get; } = [];

    private IncomeStatement? S => Data?.Statement;
    /// <summary>
    /// A surplus of exactly zero counts as a surplus, not a deficit.
    /// </summary>
    public bool Deficit => S is { Surplus: < 0 };
    /// <summary>
    /// The label is upper-cased in the UI culture of L, not in the thread culture.
    /// </summary>
    public string SurplusLabel => S is not null
        ? (L.Instance.Get(Deficit ? "Deficit" : "Surplus")
           + " · " + AccountsFormat.D(Data!.Month + "-01", "MMMM")).ToUpper(L.Instance.Culture) : "";
    public string SurplusFigure => S is { } s ? AccountsFormat.Rs(s.Surplus) : "";
    public string SurplusSub => L.Instance.Get(IsNow ? "Income minus expenses so far" : "Income minus expenses");

    public string IncomeFigure => S is { } s ? AccountsFormat.N(s.Income) : "";
    /// <summary>
    /// The "other" part is added only when other income is above zero.
    /// </summary>
    public string IncomeSub => S is { } s
        ? T("Fees :amount", ("amount", AccountsFormat.N(s.FeeTotal)))
          + (s.OtherTotal > 0 ? " · " + T("other :amount", ("amount", AccountsFormat.N(s.OtherTotal))) : "") : "";
    public string ExpenseFigure => S is { } s ? AccountsFormat.N(s.ExpenseTotal) : "";
    /// <summary>
    /// Counts statement expense lines: exactly one gives the singular text.
    /// </summary>
    public string ExpenseSub => S is { } s
        ? T(s.Expenses.Count == 1 ? ":n head" : ":n heads", ("n", s.Expenses.Count)) : "";
    public string CashFigure => Data is { } d ? AccountsFormat.N(d.Cash) : "";
    public bool CashNegative => Data is { Cash: < 0 };
    public string BankFigure => Data is { } d ? AccountsFormat.N(d.Bank) : "";
    public bool BankNegative => Data is { Bank: < 0 };

    /// <summary>
    /// Compares against the local date in invariant "yyyy-MM". It is also true while Data is null,
    /// so CanNext stays false before the first load.
    /// </summary>
    public bool IsNow => Data is null
        || Data.Month == DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    public bool CanNext => !IsNow;
    public string MonthPill => Data is { } d ? AccountsFormat.D(d.Month + "-01", "MMM yyyy") : "";
    public string VouchersTitle => Data is { } d
        ? L.Instance.Get("Vouchers") + " · " + AccountsFormat.D(d.Month + "-01", "MMMM yyyy") : "";
    public bool NoSpend => Spend.Count == 0;
    public string NoSpendText => Data is { } d
        ? T("No expenses recorded for :month.", ("month", AccountsFormat.D(d.Month + "-01", "MMMM"))) : "";
    public bool NoVouchers => Vouchers.Count == 0;
    public string NoVouchersText => Data is { } d
        ? string.IsNullOrWhiteSpace(Query)
            ? T(Kind is null ? "No vouchers for :month." : "No vouchers for :month of this type.",
                ("month", AccountsFormat.D(d.Month + "-01", "MMMM yyyy")))
            : L.Instance.Get("No vouchers match this search.")
          : "";

    /// <summary>
    /// Both flags are false while Data is null, so neither the form nor the can't-record notice
    /// shows before loading.
    /// </summary>
    public bool CanRecord => Data?.CanRecord ?? false;
    public bool CannotRecord => Data is { CanRecord: false };

    /// <summary>
    /// In heads mode only the heads are reloaded. On an API failure Data keeps its old value and
    /// the voucher list is not fetched.
    /// </summary>
    public async Task LoadAsync()
    {
        if (HeadsOpen) { await LoadHeadsAsync(); return; }
        Error = null;
        try
        {
            Data = await api.AccountsAsync(Month, Kind);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
            return;
        }
        // When the voucher slice already on screen has the same month and kind, the pager gets
        // ReloadAsync; otherwise it gets ResetAsync.
        await (_vouchersShown == Data?.Month + "|" + Kind ? Pager.ReloadAsync() : Pager.ResetAsync());
    }

    /// <summary>
    /// Does nothing without Data. The query is the pager's own, with Q replaced by the search box
    /// text.
    /// </summary>
    private async Task FetchVouchersAsync(CancellationToken ct)
    {
        if (Data is not { } d) return;
        try
        {
            var page = await api.AccountVouchersAsync(d.Month, Kind, null, Pager.Query with { Q = Query }, ct);
            // A fetch that was cancelled while awaiting returns before touching the key or the
            // list.
            if (ct.IsCancellationRequested) return;
            _vouchersShown = d.Month + "|" + Kind;
            Pager.Apply(page, page.Items.Count);
            Vouchers.Clear();
            foreach (var v in page.Items)
                Vouchers.Add(new VoucherItem(v, d.Kinds, d.CanVoid, v.Id == _justSaved));
            // Changes to Vouchers do not notify these computed properties, so they are raised
            // here.
            OnPropertyChanged(nameof(NoVouchers));
            OnPropertyChanged(nameof(NoVouchersText));
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    /// <summary>
    /// Works on "yyyy-MM" strings. For example, shifting December by +1 gives January of the next
    /// year, and shifting January by -1 gives December of the year before. Malformed input makes
    /// ParseExact throw.
    /// </summary>
    private static string Shift(string ym, int months)
    {
        var date = DateTime.ParseExact(ym + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture).AddMonths(months);
        return date.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private Task PrevMonthAsync()
    {
        // Steps from Data.Month rather than Month, because Month may be empty (meaning the
        // backend's current month).
        if (Data is null) return Task.CompletedTask;
        var month = Shift(Data.Month, -1);
        Month = month;
        Status = null;
        _justSaved = null;
        return LoadAsync();
    }

    [RelayCommand]
    private Task NextMonthAsync()
    {
        // Refuses to step past the current month, matching CanNext.
        if (Data is null || IsNow) return Task.CompletedTask;
        var month = Shift(Data.Month, 1);
        Month = month;
        Status = null;
        _justSaved = null;
        return LoadAsync();
    }

    [RelayCommand]
    private Task OpenMonthAsync(TrendItem t)
    {
        // The trend item's month is already cut to "yyyy-MM". The kind filter is dropped so the
        // whole month shows.
        var month = t.Month;
        Month = month;
        Kind = null;
        Status = null;
        return LoadAsync();
    }

    // ---- Filters --------------------------------------------

    [RelayCommand]
    private Task FilterAsync(AccountsPreset p)
    {
        // The "All" chip carries an empty value, which maps to a null Kind.
        Kind = p.Value.Length > 0 ? p.Value : null;
        return LoadAsync();
    }

    [RelayCommand]
    private Task ShowExpensesAsync()
    {
        Kind = "expense";
        return LoadAsync();
    }

    [RelayCommand]
    private async Task StatementAsync()
    {
        // Passes the shown month as From (its first day) and Data.End as To. Without Data the page
        // keeps whatever range it had.
        var page = services.GetRequiredService<AccountsStatementViewModel>();
        if (Data is { } d)
        {
            page.From = d.Month + "-01";
            page.To = d.End;
        }
        await services.GetRequiredService<ShellViewModel>().ShowAsync(page);
    }

    [RelayCommand]
    private async Task BookAsync(string? book)
    {
        var page = services.GetRequiredService<AccountsBookViewModel>();
        // The book name is passed as given, null included.
        page.Book = book;
        await services.GetRequiredService<ShellViewModel>().ShowAsync(page);
    }

    // ---- Entries --------------------------------------------

    /// <summary>
    /// Which form is on the inline card: <c>expense</c>, <c>income</c>, or one of
    /// the three transfers (<c>deposit</c>, <c>withdrawal</c>, <c>transfer</c>).
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TabKind), nameof(IsHeaded), nameof(IsTransfer),
        nameof(PartyLabel), nameof(SaveText), nameof(IsExpenseForm), nameof(IsIncomeForm))] private string _formKind = "expense";
    /// <summary>
    /// Head ids chosen in the form. OnDataChanged resets them when they are no longer offered.
    /// </summary>
    [ObservableProperty] private string? _expenseHead;
    [ObservableProperty] private string? _incomeHead;
    [ObservableProperty] private string _amount = "";
    /// <summary>
    /// A cleared date falls back to today when saving.
    /// </summary>
    [ObservableProperty] private DateTime? _entryDate = DateTime.Today;
    /// <summary>
    /// Sent only for expense and income; transfers are always recorded as cash.
    /// </summary>
    [ObservableProperty] private string _method = "cash";
    /// <summary>The party on the other side — a vendor, a donor, or a bank holder.</summary>
    [ObservableProperty] private string _party = "";
    [ObservableProperty] private string _reference = "";
    [ObservableProperty] private string _note = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BillText))] private string? _billName;
    /// <summary>
    /// Bill bytes set by ChooseBill or AttachBill. They are sent with BillName on the next record
    /// and cleared after a successful save.
    /// </summary>
    private byte[]? _bill;

    /// <summary>
    /// The tab light. A transfer has three kinds under it, so the tab reads for
    /// whichever one is showing; choosing the tab shows a deposit unless you
    /// were already in a transfer.
    /// </summary>
    public string TabKind
    {
        // A deposit or withdrawal reads as the "transfer" tab. Expense and income read as
        // themselves.
        get => FormKind is "deposit" or "withdrawal" ? "transfer" : FormKind;
        set
        {
            // Picking a transfer keeps the kind we were already looking at; a
            // deposit is the one you do without thinking about it.
            var k = value == "transfer"
                ? (FormKind is "deposit" or "withdrawal" ? FormKind : "deposit")
                : value;

            // TabKind itself is notified through FormKind's NotifyPropertyChangedFor list.
            if (k != FormKind) FormKind = k;
        }
    }

    public bool IsExpenseForm => FormKind == "expense";
    public bool IsIncomeForm => FormKind == "income";
    public bool IsHeaded => FormKind is "expense" or "income";
    /// <summary>
    /// Anything that is not expense or income counts as a transfer.
    /// </summary>
    public bool IsTransfer => !IsHeaded;

    public string PartyLabel => L.Instance.Get(FormKind == "income" ? "Received from" : "Paid to");

    public string SaveText => L.Instance.Get(FormKind switch
    {
        "expense" => "Save expense",
        "income" => "Save income",
        _ => "Save transfer",
    });

    public DateTime Today => DateTime.Today;

    /// <summary>
    /// The localised text carries a ":link" token. The view puts a hyperlink between InfoBefore and
    /// InfoAfter.
    /// </summary>
    private static string InfoText => L.Instance.Get(
        "Salaries are added here automatically when a payroll is marked paid. Starting out? Enter the cash and "
        + "bank balances on the :link.");

    public string InfoBefore => InfoText.Split(":link")[0];
    /// <summary>
    /// 5 is the length of ":link". If a translation drops the token, InfoBefore is the whole text
    /// and InfoAfter is empty.
    /// </summary>
    public string InfoAfter => InfoText.Contains(":link") ? InfoText[(InfoText.IndexOf(":link", StringComparison.Ordinal) + 5)..] : "";
    public string BillText => BillName ?? L.Instance.Get("No file chosen");

    [RelayCommand]
    private void ChooseBill()
    {
        var dlg = new OpenFileDialog
        {
            Filter = L.Instance.Get("Bill photo") + " (jpg, png, webp, pdf)|*.jpg;*.jpeg;*.png;*.webp;*.pdf",
        };
        if (dlg.ShowDialog() != true) return;
        // The whole file is read before the size check. The limit 5 * 1024 * 1024 is 5,242,880
        // bytes. A file over the limit leaves any earlier bill in place.
        var bytes = File.ReadAllBytes(dlg.FileName);
        if (bytes.Length > 5 * 1024 * 1024)
        {
            Error = L.Instance.Get("Attach a photo or PDF of the bill, up to 5 MB.");
            return;
        }
        _bill = bytes;
        BillName = Path.GetFileName(dlg.FileName);
    }

    /// <summary>A bill already in memory.</summary>
    public void AttachBill(byte[] bytes, string name)
    {
        // Replaces any bill chosen earlier; it goes out with the next RecordAsync.
        _bill = bytes;
        BillName = name;
    }

    [RelayCommand]
    private Task SaveVoucherAsync() => RecordAsync();

    /// <summary>
    /// Post the entry on the current tab and file the page back at it. Used by
    /// the page's own form and by the same dialog opened from anywhere else.
    /// </summary>
    public async Task<VoucherSaved?> RecordAsync()
    {
        Error = null;
        Status = null;
        Busy = true;
        try
        {
            var headed = IsHeaded;
            // Blank trimmed strings are sent as null. HeadId is taken from the head matching the
            // form, and Party is sent only for expense and income.
            var saved = await api.RecordVoucherAsync(new(
                FormKind,
                AccountsFormat.Amount(Amount),
                AccountsFormat.Ymd(EntryDate ?? DateTime.Today),
                HeadId: headed ? FormKind == "expense" ? ExpenseHead : IncomeHead : null,
                Method: headed ? Method : "cash",
                Party: headed && Party.Trim().Length > 0 ? Party.Trim() : null,
                Reference: Reference.Trim().Length > 0 ? Reference.Trim() : null,
                Note: Note.Trim().Length > 0 ? Note.Trim() : null,
                Bill: _bill,
                BillFileName: BillName));

            // After saving, the page jumps to the voucher's month with no kind filter, so the new
            // voucher is listed and marked. Form kind, heads, date and method stay for the next
            // entry.
            var month = saved.Month;
            _justSaved = saved.Voucher.Id;
            Month = month;
            Kind = null;
            Amount = "";
            Party = "";
            Reference = "";
            Note = "";
            _bill = null;
            BillName = null;
            await LoadAsync();
            // Set after LoadAsync, which clears Error but not Status, so the confirmation stays
            // visible under the reloaded page.
            Status = L.Error(saved.Message!, saved.Template, saved.Args);
            return saved;
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
            return null;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void ToggleVoid(VoucherItem v)
    {
        // Keeps at most one void panel open. Clicking the open one closes it.
        var show = !v.VoidOpen;
        foreach (var other in Vouchers) other.VoidOpen = false;
        v.VoidOpen = show;
    }

    [RelayCommand]
    private async Task VoidAsync(VoucherItem v)
    {
        Error = null;
        Status = null;
        Busy = true;
        try
        {
            // The typed reason is trimmed. The page reloads so totals and the list reflect the
            // void.
            var result = await api.VoidVoucherAsync(v.V.Id, v.Reason.Trim());
            await LoadAsync();
            Status = L.Error(result.Message, result.Template, result.Args);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private Task PrintAsync(VoucherItem v) => PrintVoucherAsync(v.V.Id);

    /// <summary>The receipt, opened; the one path it is printed through.</summary>
    public async Task<DocumentWindow?> PrintVoucherAsync(string voucherId)
    {
        Error = null;
        try
        {
            var doc = await api.PrintVoucherAsync(voucherId);
            return await AccountsFormat.OpenDocumentAsync(printer, doc);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
            return null;
        }
    }

    [RelayCommand]
    private async Task BillAsync(VoucherItem v)
    {
        Error = null;
        try
        {
            var bytes = await api.VoucherBillAsync(v.V.Id);
            // A null or empty response means no bill is attached.
            if (bytes is { Length: > 0 })
                AccountsFormat.OpenBill(bytes, v.No);
            else
                Error = L.Instance.Get("No bill is attached to this voucher.");
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        // A lost connection or a file that will not open is the expected failure
        // here, not a programming error. Say what happened instead.
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
        {
            Error = ex.Message;
        }
    }

    // ---- Heads of account ------------------------------------

    public ObservableCollection<HeadRow> ExpenseHeadRows { get; } = [];
    public ObservableCollection<HeadRow> IncomeHeadRows { get; } = [];
    /// <summary>
    /// Count strings are not raised by the collections themselves; ShowHeads raises them.
    /// </summary>
    public string ExpenseHeadCount => ExpenseHeadRows.Count.ToString(CultureInfo.InvariantCulture);
    public string IncomeHeadCount => IncomeHeadRows.Count.ToString(CultureInfo.InvariantCulture);

    [ObservableProperty] private bool _canEditHeads;
    [ObservableProperty] private string _newExpenseHead = "";
    [ObservableProperty] private string _newIncomeHead = "";

    private void ShowHeads(HeadsPage page) => ShowHeads(page.Heads, page.CanEdit);

    /// <summary>
    /// Rebuilds both head lists from the given heads, and every row gets the same edit permission.
    /// </summary>
    private void ShowHeads(AccountHeads heads, bool canEdit)
    {
        CanEditHeads = canEdit;
        ExpenseHeadRows.Clear();
        foreach (var h in heads.Expense) ExpenseHeadRows.Add(new(h, canEdit));
        IncomeHeadRows.Clear();
        foreach (var h in heads.Income) IncomeHeadRows.Add(new(h, canEdit));
        OnPropertyChanged(nameof(ExpenseHeadCount));
        OnPropertyChanged(nameof(IncomeHeadCount));
    }

    private async Task LoadHeadsAsync()
    {
        Error = null;
        try
        {
            var page = await api.AccountHeadsAsync();
            ShowHeads(page);
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
    }

    [RelayCommand]
    public async Task OpenHeadsAsync()
    {
        Status = null;
        HeadsOpen = true;
        await LoadHeadsAsync();
    }

    [RelayCommand]
    private async Task CloseHeadsAsync()
    {
        // HeadsOpen must be false before LoadAsync, otherwise LoadAsync would reload the heads
        // again.
        HeadsOpen = false;
        Status = null;
        await LoadAsync();
    }

    /// <summary>
    /// A null id creates a head. The response's full head list is redrawn with the current edit
    /// permission.
    /// </summary>
    private async Task SaveHeadAsync(string? id, string kind, string name, bool active)
    {
        Error = null;
        Status = null;
        Busy = true;
        try
        {
            var saved = await api.SaveAccountHeadAsync(id, kind, name.Trim(), active);

            ShowHeads(saved.Heads, CanEditHeads);
            Status = L.Error(saved.Message, saved.Template, saved.Args);
            // Only a successful create clears its input box. Any kind other than "expense" clears
            // the income box.
            if (id is null)
            {
                if (kind == "expense") NewExpenseHead = "";
                else NewIncomeHead = "";
            }
        }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private Task SaveHeadAsync(HeadRow row) =>
        SaveHeadAsync(row.Head.Id, row.Head.Kind, row.Name, row.IsSystem || row.Active);

    [RelayCommand]
    private Task AddHeadAsync(string kind) =>
        SaveHeadAsync(null, kind, kind == "expense" ? NewExpenseHead : NewIncomeHead, true);

    /// <summary>
    /// A null value clears the chart, spend and filter collections but leaves the form's head
    /// options as they were.
    /// </summary>
    partial void OnDataChanged(AccountsOverview? value)
    {
        Trend.Clear();
        Spend.Clear();
        Filters.Clear();

        if (value is not null)
        {
            // Scale is the largest income or expense of any trend month, and at least 1 to avoid
            // dividing by zero. For example, with a top month of 300,000, an income of 150,000
            // draws 75 units tall. The 1.5 floor keeps empty months visible.
            var scale = Math.Max(1m, value.Trend.Select(t => Math.Max(t.Income, t.Expense)).DefaultIfEmpty(1m).Max());
            foreach (var m in value.Trend)
            {
                // The first seven characters give "yyyy-MM", which IsCurrent compares with the
                // overview's month.
                var ym = m.Month[..7];
                var label = AccountsFormat.D(m.Month, "MMM");
                static string Thousands(decimal a)
                {
                    // For example, -12,500 becomes 12.5 thousand, rounded away from zero to 13,
                    // and shows as "−13k" with a typographic minus. Zero shows as "+0k".
                    var k = decimal.Round(Math.Abs(a) / 1000m, 0, MidpointRounding.AwayFromZero);
                    return $"{(a >= 0 ? "+" : "−")}{k.ToString("#,0", CultureInfo.InvariantCulture)}k";
                }
                Trend.Add(new(
                    ym, label,
                    IncomeHeight: Math.Max(1.5, (double)(m.Income / scale) * 150),
                    ExpenseHeight: Math.Max(1.5, (double)(m.Expense / scale) * 150),
                    IsCurrent: ym == value.Month,
                    SurplusText: Thousands(m.Surplus),
                    Positive: m.Surplus >= 0,
                    Tip: AccountsFormat.D(m.Month, "MMMM yyyy") + " · " + T("income :amount", ("amount", AccountsFormat.Rs(m.Income)))
                        + " · " + T("expenses :amount", ("amount", AccountsFormat.Rs(m.Expense)))));
            }

            var stmt = value.Statement;
            // The bar width w is relative to the largest head, while pct is the share of the
            // total. For example, with heads of 40,000 and 10,000 out of 50,000, the first gets w
            // 100 and 80%, and the second gets w 25 and 20%.
            var max = Math.Max(1m, stmt.Expenses.Select(e => e.Amount).DefaultIfEmpty(1m).Max());
            // Only the first seven heads are listed, in the order the statement gives them.
            foreach (var e in stmt.Expenses.Take(7))
            {
                var w = (double)Math.Round(e.Amount / max * 100m);
                var pct = stmt.ExpenseTotal > 0 ? Math.Round(e.Amount / stmt.ExpenseTotal * 100m, MidpointRounding.AwayFromZero) : 0m;
                // The bar is two star columns. The 0.0001 floor keeps a column from getting zero
                // width when w is 0 or 100.
                Spend.Add(new(e.Name, AccountsFormat.N(e.Amount),
                    pct.ToString("0", CultureInfo.InvariantCulture) + "%",
                    new(Math.Max(w, 0.0001), GridUnitType.Star), new(Math.Max(100 - w, 0.0001), GridUnitType.Star)));
            }

            // A filter chip is the kind of voucher it shows.
            Filters.Add(new("All", "", null) { Selected = value.Kind is null });
            // The Transfers chip filters on "deposit", so it is selected only when Kind is exactly
            // "deposit".
            foreach (var (k, label) in new[] { ("expense", "Expenses"), ("income", "Income"), ("deposit", "Transfers") })
                Filters.Add(new(label, k, null) { Selected = value.Kind == k });

            // Heads the system keeps for itself are not offered; the form shows only these.
            ExpenseHeads.Clear();
            foreach (var h in value.Heads.Expense.Where(h => h.IsActive && h.SystemKey is null))
                ExpenseHeads.Add(new(h.Id, h.Name));
            IncomeHeads.Clear();
            foreach (var h in value.Heads.Income.Where(h => h.IsActive && h.SystemKey is null))
                IncomeHeads.Add(new(h.Id, h.Name));
            // A chosen head is kept if it is still offered; otherwise the first one is chosen, or
            // null when none is left.
            if (ExpenseHead is null || ExpenseHeads.All(h => h.Id != ExpenseHead))
                ExpenseHead = ExpenseHeads.FirstOrDefault()?.Id;
            if (IncomeHead is null || IncomeHeads.All(h => h.Id != IncomeHead))
                IncomeHead = IncomeHeads.FirstOrDefault()?.Id;
        }

        // These properties are computed from Data and the collections, so they are all raised once
        // after the rebuild.
        foreach (var p in new[] { nameof(Subtitle), nameof(Deficit), nameof(SurplusLabel), nameof(SurplusFigure),
            nameof(SurplusSub), nameof(IncomeFigure), nameof(IncomeSub), nameof(ExpenseFigure), nameof(ExpenseSub),
            nameof(CashFigure), nameof(CashNegative), nameof(BankFigure), nameof(BankNegative), nameof(IsNow),
            nameof(CanNext), nameof(MonthPill), nameof(VouchersTitle), nameof(NoSpend), nameof(NoSpendText),
            nameof(NoVouchers), nameof(NoVouchersText), nameof(CanRecord), nameof(CannotRecord) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Every change to the search text restarts the pager; the returned task is not awaited.
    /// </summary>
    partial void OnQueryChanged(string value) => Pager.ResetAsync();

    partial void OnHeadsOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(Actions));
    }
}
