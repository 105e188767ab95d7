/*
 * Drives the bank-statement page. FetchAsync is handed to a ListPager, so loading, paging and
 * search all run through that one method. On each call it fills the account picker and the
 * statement rows, and it sets the totals for challans still waiting for a deposit. Upload picks a
 * file if none is chosen and refuses files over 10 MB. It then sends the file with the selected
 * account and opens the new statement's review page through the shell. API and file failures in
 * fetch, upload and the practice download are shown through Error rather than thrown.
 */
namespace DraraRix.Desktop.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

/// <summary>
/// One choice in the account picker. FetchAsync builds Label as "bank name · account number", and
/// IsDefault decides which account is picked when the earlier choice is gone.
/// </summary>
public sealed record BankAccountItem(string Id, string Label, bool IsDefault);

/// <summary>One statement's header row.</summary>
public sealed class BankStatementItem
{
    /// <summary>
    /// Each text property reads this server record on every get, so nothing is cached.
    /// </summary>
    private readonly BankStatementInfo s;

    public BankStatementItem(BankStatementInfo s) => this.s = s;

    public string Id => s.Id;

    public string Filename => s.Filename;

    /// <summary>Bank · period · when · who — the line under the filename.</summary>
    public string Meta
        => $"{s.BankName ?? L.Instance.Get("Bank")}{BankText.Period(s)} · " +
            L.T("uploaded :when by :name",
                ("when", s.CreatedAt?.ToOffset(TimeSpan.FromHours(5)).ToString("dd MMM, hh:mm tt", L.Instance.Culture) ?? ""),
                ("name", s.By ?? ""));

    /// <summary>
    /// Texts come from summary buckets: "confirmed" gives recorded and "matched" gives ready.
    /// "suggested", "amount_mismatch" and "unmatched" together give review, so 2 suggested and 1
    /// unmatched read "3 to review". Each text is empty when its count is zero.
    /// </summary>
    public string RecordedText
    {
        get
        {
            var n = BankText.N(s, "confirmed");

            return n > 0 ? L.T(":n recorded", ("n", n)) : "";
        }
    }

    public string ReadyText
    {
        get
        {
            var n = BankText.N(s, "matched");

            return n > 0 ? L.T(":n ready", ("n", n)) : "";
        }
    }

    public string ReviewText
    {
        get
        {
            var n = BankText.N(s, "suggested", "amount_mismatch", "unmatched");

            return n > 0 ? L.T(":n to review", ("n", n)) : "";
        }
    }
}

/// <summary>The bank-statement list + upload: deposits the bank's statement confirms against the issued challans.</summary>
public sealed partial class BankStatementsViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi api;
    private readonly IServiceProvider services;

    public BankStatementsViewModel(DraraRixApi api, IServiceProvider services)
    {
        this.api = api;
        this.services = services;
        // The pager calls FetchAsync for reloads, resets and page changes, so this is the single
        // load path.
        Pager = new ListPager(FetchAsync);
    }

    public ObservableCollection<BankAccountItem> Accounts { get; } = [];
    public ObservableCollection<BankStatementItem> Statements { get; } = [];

    [ObservableProperty]
    public partial string Query { get; set; } = "";

    /// <summary>Which of the party's bank accounts a statement belongs to — chosen before the file.</summary>
    [ObservableProperty] public partial BankAccountItem? Account { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FileText))]
    public partial string? FilePath { get; set; }

    [ObservableProperty] public partial string? Error { get; set; }
    [ObservableProperty] public partial bool Busy { get; set; }
    [ObservableProperty] public partial decimal OpenAmount { get; set; }
    [ObservableProperty] public partial string OpenText { get; set; } = "";
    [ObservableProperty] public partial bool Loaded { get; set; }

    public ListPager Pager { get; }

    public string EmptyText => L.Instance.Get(string.IsNullOrWhiteSpace(Query)
        ? "No statements uploaded yet."
        : "No statements match this search.");

    public string Key => "bank";

    public string Title => "Bank statements";

    public string Subtitle => "Upload the bank’s statement — deposits are matched to challans automatically; nothing is recorded until you confirm";

    public string FileText => FilePath is null ? L.Instance.Get("Choose the statement file") : Path.GetFileName(FilePath);

    public Task LoadAsync() => Pager.ReloadAsync();

    /// <summary>
    /// The reset is not awaited. Fetch errors still reach Error because FetchAsync catches them
    /// itself.
    /// </summary>
    partial void OnQueryChanged(string value) => _ = Pager.ResetAsync();

    private async Task FetchAsync(CancellationToken ct)
    {
        Error = null;
        try
        {
            // The pager's paging settings are kept, and only the search text is replaced by Query.
            var page = await api.BankAsync(Pager.Query with { Q = Query }, ct);

            // A fetch whose token was cancelled stops here, leaving the lists, totals and Loaded
            // as they were.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // EmptyText is raised here so its wording follows the Query this page was fetched
            // with.
            Pager.Apply(page.List, page.Statements.Count);
            OnPropertyChanged(nameof(EmptyText));

            // The chosen id is saved before Accounts is cleared. Selection then prefers the same
            // id, else the default account, else the first. It is null when the party has no
            // accounts.
            var keep = Account?.Id;

            Accounts.Clear();
            foreach (var a in page.Accounts)
            {
                Accounts.Add(new BankAccountItem(a.Id, a.BankName + " · " + a.AccountNo, a.IsDefault));
            }

            Account = Accounts.FirstOrDefault(a => a.Id == keep) ?? Accounts.FirstOrDefault(a => a.IsDefault) ??
                      Accounts.FirstOrDefault();

            Statements.Clear();
            foreach (var s in page.Statements)
            {
                Statements.Add(new BankStatementItem(s));
            }

            OpenAmount = page.Open.Amount;
            OpenText = L.T(":n issued and waiting for a bank deposit", ("n", page.Open.N));
            Loaded = true;
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
        }
    }

    [RelayCommand]
    private void Choose()
    {
        // ShowDialog returns bool?, so only an explicit true sets FilePath, which also refreshes
        // FileText.
        var dialog = new OpenFileDialog { Filter = "CSV / Excel|*.csv;*.xlsx" };
        if (dialog.ShowDialog() == true)
        {
            FilePath = dialog.FileName;
        }
    }

    [RelayCommand]
    private async Task UploadAsync()
    {
        // With no file chosen, Upload opens the picker itself and returns quietly if it is
        // cancelled.
        if (FilePath is null)
        {
            Choose();
            if (FilePath is null)
            {
                return;
            }
        }

        Error = null;
        Busy = true;
        try
        {
            // Statements over 10 MB are refused here, before the upload.
            var bytes = await File.ReadAllBytesAsync(FilePath);
            // The limit is 10 × 1024 × 1024 = 10,485,760 bytes, so a file of exactly that size
            // passes. The whole file is already in memory at this point.
            if (bytes.Length > 10 * 1024 * 1024)
            {
                Error = L.Instance.Get("The statement field must not be greater than 10240 kilobytes.");
                return;
            }

            // Account?.Id is null when no account is listed, and only the bare file name is sent.
            // FilePath is cleared only after this call succeeds, so a failed upload keeps the file
            // for a retry.
            var review = await api.UploadBankStatementAsync(Path.GetFileName(FilePath), bytes, Account?.Id);
            // Open the result straight away.
            FilePath = null;
            await OpenStatementAsync(review.Statement.Id);
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
        }
        catch (IOException e)
        {
            Error = e.Message;
        }
        finally
        {
            // Runs on every exit, including the early return for an oversized file.
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task PracticeAsync()
    {
        Error = null;

        // The practice file is requested only after a save location is chosen, so a cancelled
        // dialog makes no request.
        var dialog = new SaveFileDialog { FileName = "practice-bank-statement.csv", Filter = "CSV|*.csv" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var bytes = await api.PracticeStatementAsync();
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
        }
        catch (ApiException e)
        {
            Error = ApiErrorText.Text(e);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Error = e.Message;
        }
    }

    [RelayCommand]
    public async Task OpenStatementAsync(string id)
    {
        var page = services.GetRequiredService<BankReviewViewModel>();
        // StatementId is set before ShowAsync so the review page has it when the shell shows it.
        page.StatementId = id;
        await services.GetRequiredService<ShellViewModel>().ShowAsync(page);
    }
}
