/*
 * Drives the review screen for one bank statement, whose lines are checked against fee payments.
 * The pager calls FetchAsync to load the statement for the current tab and search text. Setting
 * Review then makes Rebuild recreate the rows and reapply the user's ticks. Ticks and amounts are
 * kept by line id in two dictionaries that outlive rebuilds, so a selection survives paging and
 * reloads. After confirm, ignore or assign, the list is reloaded through the pager. StatementId
 * must be set before LoadAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class BankReviewViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi api;
    private readonly IServiceProvider services;
    private readonly DocumentPrinter printer;

    /// <summary>
    /// Maps line id to ticked. False entries are kept on purpose, so a line the user unticked stays
    /// unticked after a rebuild. Only true entries count toward the batch.
    /// </summary>
    private readonly Dictionary<string, bool> _picks = [];
    /// <summary>
    /// Amounts by line id, used only for SelectedTotal. An id with no amount adds 0.
    /// </summary>
    private readonly Dictionary<string, decimal> _amounts = [];

    public BankReviewViewModel(DraraRixApi api, IServiceProvider services, DocumentPrinter printer)
    {
        this.api = api;
        this.services = services;
        this.printer = printer;
        // The pager calls FetchAsync whenever it reloads or resets.
        Pager = new ListPager(FetchAsync);
    }

    private string _statement = "";
    /// <summary>Set before the page is shown: which statement to open.</summary>
    public string StatementId
    {
        get => _statement;
        set
        {
            if (value == _statement) return;
            _statement = value;
            // A different statement is a different review: drop every tick and filter.
            _picks.Clear();
            _amounts.Clear();
            // This flag stops OnQueryChanged from starting its own reset while the search box is
            // cleared. The page is set back to 1 directly instead.
            _switching = true;
            Query = "";
            _switching = false;
            Pager.Page = 1;
        }
    }

    /// <summary>Which list is on screen: the deposits we read, or every other
    /// line — debits, other people, notices.</summary>
    [ObservableProperty] private string _tab = "review";

    /// <summary>
    /// The returned task is not awaited. FetchAsync reports failures through Error.
    /// </summary>
    partial void OnTabChanged(string value) => Pager.ResetAsync();

    public ListPager Pager { get; }

    [ObservableProperty]
    private string _query = "";

    private bool _switching;

    partial void OnQueryChanged(string value)
    {
        if (!_switching) Pager.ResetAsync();
    }

    [ObservableProperty]
    private BankReview? _review;

    partial void OnReviewChanged(BankReview? value) => Rebuild();

    public ObservableCollection<BankLineItem> Lines { get; } = [];

    [ObservableProperty] private string? _status;
    [ObservableProperty] private string? _error;
    [ObservableProperty]
    private bool _busy;

    /// <summary>
    /// CanRecord depends on Busy as well as the selection, so it must be re-announced here.
    /// </summary>
    partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(CanRecord));

    public string Key => "bank";
    public string Title => Review?.Statement.Filename ?? "Bank statement";
    /// <summary>
    /// Bank name, then " · " and the account number when one is present, then the period text. With
    /// no bank name, the localized word "Bank" is used.
    /// </summary>
    public string Subtitle => Review is { } r
        ? $"{r.Statement.BankName ?? L.Instance.Get("Bank")}"
          + $"{(r.Statement.AccountNo is { Length: > 0 } a ? " · " + a : "")}"
          + BankText.Period(r.Statement)
        : "";

    public IReadOnlyList<PageAction> Actions =>
    [
        new("Statements", "arrow-left", StatementsCommand)
    ];

    private BankStatementInfo? S => Review?.Statement;

    public decimal ReadyAmount => S is { } s ? BankText.Amount(s, "matched") : 0;

    public string ReadyText => L.T(":n deposit(s) matched exactly",
            ("n", S is { } s ? BankText.N(s, "matched") : 0));

    /// <summary>
    /// The count includes "invalid" lines, but ToReviewAmount sums only the other three statuses.
    /// </summary>
    public int ToReviewN => S is { } s
        ? BankText.N(s, "suggested", "amount_mismatch", "unmatched", "invalid") : 0;

    public decimal ToReviewAmount => S is { } s
        ? BankText.Amount(s, "suggested", "amount_mismatch", "unmatched") : 0;

    public int RecordedN => S is { } s ? BankText.N(s, "confirmed") : 0;

    public decimal RecordedAmount => S is { } s ? BankText.Amount(s, "confirmed") : 0;

    public int AlreadyN => S is { } s ? BankText.N(s, "already_paid", "duplicate") : 0;

    /// <summary>Debits and ignored lines: not fee money coming in.</summary>
    public int NotFeeN => S is { } s ? BankText.N(s, "debit", "ignored") : 0;

    public int SelectedCount => _picks.Count(p => p.Value);
    /// <summary>
    /// For example, picks {a: true, b: false, c: true} with amounts a = 100 and c = 50 give a total
    /// of 150.
    /// </summary>
    public decimal SelectedTotal => _picks.Where(p => p.Value)
        .Sum(p => _amounts.GetValueOrDefault(p.Key));

    /// <summary>"Record 1 deposit" / "Record 12 deposits".</summary>
    public string RecordText => L.T(SelectedCount == 1 ? "Record :n deposit" : "Record :n deposits",
        ("n", SelectedCount));

    public bool CanRecord => SelectedCount > 0 && !Busy;

    /// <summary>Rebuilds the rows from the review. A tick survives while its
    /// line can still be confirmed.</summary>
    private void Rebuild()
    {
        Lines.Clear();
        var review = Review;
        if (review is not null)
        {
            // Ready deposits have no rows of their own; their picks and amounts are kept here.
            foreach (var d in review.Ready ?? [])
            {
                _amounts[d.Id] = d.Amount;
                // TryAdd ticks a ready deposit only the first time it is seen, so the user's
                // untick is not overwritten.
                _picks.TryAdd(d.Id, true);
            }

            // A listed line that can no longer be confirmed must not stay
            // selected (and counted) invisibly.
            foreach (var l in review.Lines)
                if (!l.CanConfirm) _picks.Remove(l.Id);
                else _amounts[l.Id] = l.Amount;

            foreach (var line in review.Lines)
            {
                // An existing tick or untick wins. A line seen for the first time starts ticked
                // only if its status is "matched".
                var picked = _picks.TryGetValue(line.Id, out var p) ? p : line.Status == "matched";
                var item = new BankLineItem(line, picked, () => { });
                // The dictionary is written back from the row itself, so it holds exactly what the
                // row shows.
                _picks[line.Id] = item.Picked;
                // One place answers for every source of change — the row's own
                // checkbox, a sibling's, or this — so the count and the total
                // cannot disagree about what is in the batch.
                item.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName != nameof(BankLineItem.Picked)) return;
                    _picks[item.Id] = item.Picked;
                    SelectionChanged();
                };
                Lines.Add(item);
            }
        }

        // Every summary figure is derived from Review, so all of them are re-announced after each
        // rebuild.
        foreach (var p in new[]
        {
            nameof(Title), nameof(Subtitle), nameof(ReadyAmount), nameof(ReadyText),
            nameof(ToReviewN), nameof(ToReviewAmount),
            nameof(RecordedN), nameof(RecordedAmount), nameof(AlreadyN), nameof(NotFeeN)
        }) OnPropertyChanged(p);
        SelectionChanged();
    }

    private void SelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedTotal));
        OnPropertyChanged(nameof(RecordText));
        OnPropertyChanged(nameof(CanRecord));
    }

    public Task LoadAsync() => Pager.ReloadAsync();

    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            // Copies the pager's query with its search field replaced by the current Query text.
            var data = await api.BankStatementAsync(StatementId, Tab, Pager.Query with { Q = Query }, ct);
            // A cancelled fetch leaves state untouched, so a superseded request cannot overwrite a
            // newer result.
            if (ct.IsCancellationRequested) return;
            // The row count passed is the number of lines in this response. Review is set
            // afterwards, which triggers Rebuild.
            if (data.List is { } page) Pager.Apply(page, data.Lines.Count);
            Review = data;
        }
        // Reads run fire-and-forget, so a failure is shown rather than thrown.
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand] private void ShowTab(string tab) => Tab = tab;

    [RelayCommand]
    private Task StatementsAsync() => services.GetRequiredService<ShellViewModel>().OpenAsync("bank");

    [RelayCommand]
    public async Task ConfirmAsync()
    {
        // The ids include ready deposits that have no visible row, since they are ticked in _picks
        // too.
        var ids = _picks.Where(p => p.Value).Select(p => p.Key).ToList();
        if (ids.Count == 0) return;

        Error = Status = null;
        Busy = true;
        try
        {
            var r = await api.ConfirmBankLinesAsync(StatementId, ids);
            // Both dictionaries are cleared before the reload, so Rebuild derives fresh defaults
            // from the new review instead of ticks for lines now confirmed.
            _picks.Clear();
            _amounts.Clear();
            await Pager.ReloadAsync();
            // The localized parts are joined with spaces. If there are none, the server's plain
            // message is shown.
            Status = r.Parts.Count > 0
                ? string.Join(" ", r.Parts.Select(p => L.Error(p.Message, p.Template, p.Args)))
                : r.Message;
            // Per-line failures are listed one per line as "Line N: message", beside the success
            // status.
            if (r.Failed.Count > 0)
                Error = string.Join(Environment.NewLine,
                    r.Failed.Select(f => $"{L.Instance.Get("Line")} {f.Line}: {L.Instance.Get(f.Message)}"));
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task IgnoreAsync(BankLineItem line)
    {
        Error = Status = null;
        try
        {
            await api.IgnoreBankLineAsync(StatementId, line.Id);
            // The ignored line must not stay counted in the batch while the reload is pending or
            // if it is gone afterwards.
            _picks.Remove(line.Id);
            await Pager.ReloadAsync();
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand] private void StartAssign(BankLineItem line) => line.Assigning = true;

    [RelayCommand]
    private async Task AssignAsync(BankLineItem line)
    {
        // Blank input does nothing. The challan id is trimmed here and upper-cased before it is
        // sent.
        var id = line.ChallanInput.Trim();
        if (id.Length == 0) return;
        Error = Status = null;
        try
        {
            var r = await api.AssignBankLineAsync(StatementId, line.Id, id.ToUpperInvariant());
            await Pager.ReloadAsync();
            Status = L.Error(r.Message, r.Template, r.Args);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }

    [RelayCommand]
    private async Task OpenStudentAsync(string? studentId)
    {
        // Lines without a student pass null, and then nothing opens.
        if (studentId is null) return;
        var vm = services.GetRequiredService<StudentViewModel>();
        // The id must be set before ShowAsync, which presumably loads the page from it.
        vm.StudentId = studentId;
        await services.GetRequiredService<ShellViewModel>().ShowAsync(vm);
    }

    [RelayCommand]
    private async Task OpenReceiptAsync(BankLineItem line)
    {
        // The line only names the payment; its receipt snapshot is found in
        // the student's profile.
        if (line.Line.StudentId is not { } sid || line.Line.PaymentId is not { } pid) return;
        Error = null;
        try
        {
            var profile = await api.StudentAsync(sid);
            // If the profile has no fee data, the payment is not found, or it has no snapshot, no
            // window opens and no error is shown.
            var doc = profile.Fees?.Payments.FirstOrDefault(p => p.Id == pid);
            if (doc?.SnapshotId is { } snap)
                await DocumentWindow.OpenAsync(System.Windows.Application.Current.MainWindow,
                    printer, snap);
        }
        catch (ApiException e) { Error = ApiErrorText.Text(e); }
    }
}
