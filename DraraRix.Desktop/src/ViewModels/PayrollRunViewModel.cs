/*
 * Drives the page for a single payroll month. LoadAsync fetches the page for RunId, and every
 * server answer (load, slip save, approve, mark paid, prepare again) is assigned to Data.
 * OnDataChanged then rebuilds the editable Rows and raises change notifications for the derived
 * display properties, so one assignment refreshes the whole view. Each action clears Error and
 * Status, sets Busy or the row's Saving flag while it waits, and puts ApiException text in Error.
 * The three classes after it wrap a PayrollRun for the month register's cards and rows.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// One pay roll month — preparing it and approving the slips
/// </summary>
public sealed partial class PayrollRunViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi _api;
    private readonly IServiceProvider _services;

    public PayrollRunViewModel(DraraRixApi api, IServiceProvider services)
    {
        _api = api;
        _services = services;
        // An empty RunId makes LoadAsync return without a request, so a caller must set it before
        // loading.
        RunId = "";
        // This is the default payment date; MarkPaidAsync also falls back to today if the picker
        // is cleared.
        PaidOn = DateTime.Today;
        Rows = [];
    }

    public string Key => "payroll";

    public string RunId { get; set; }

    [ObservableProperty]
    public partial PayrollRunPage? Data { get; set; }

    [ObservableProperty]
    public partial string? Error { get; set; }

    [ObservableProperty]
    public partial string? Status { get; set; }

    /// <summary>Every slip's editable (unpaid / bonus / other) numbers.</summary>
    public System.Collections.ObjectModel.ObservableCollection<PayslipRow> Rows { get; }

    [ObservableProperty]
    public partial bool Busy { get; set; }

    [ObservableProperty]
    public partial bool ConfirmApprove { get; set; }

    [ObservableProperty]
    public partial DateTime? PaidOn { get; set; }

    /// <summary>
    /// Rows is rebuilt from scratch on every new page, and each PayslipRow is told whether the run
    /// is still a draft.
    /// </summary>
    partial void OnDataChanged(PayrollRunPage? value)
    {
        Rows.Clear();
        if (value is not null)
        {
            foreach (var slip in value.Slips)
                Rows.Add(new PayslipRow(slip, value.Run.Status == "draft"));
        }
        // A new page closes any open approval question, so the confirmation panel does not survive
        // a reload or a save.
        ConfirmApprove = false;
        // The properties named here are computed getters with no backing field, so they raise no
        // notifications of their own. Each name must match a property below, and a new derived
        // property that reads Data must be added here or the view keeps showing its old value.
        foreach (var name in new[]
        {
            "Title", "Subtitle", "Actions", "IsDraft", "IsApproved", "RunStatus", "StatusText",
            "CanApprove", "CanMarkPaid", "OwnerApproves", "NetFigure", "NetSub", "GrossFigure",
            "DeductionsFigure", "TotalNet", "UnpaidHead", "BonusHead", "ApproveQuestion", "FootNote",
            "BonusWidth", "SaveWidth",
        })
        {
            OnPropertyChanged(name);
        }
    }

    // ---- derived ---------------------------------------------------------

    private PayrollRun? Run => Data?.Run;

    private string MonthLong => Data is null ? "" : PayrollViewModel.MonthText(Data.Month, "MMMM yyyy");

    public string Title => Data is null ? "Payroll" : L.T("Payroll · :month", ("month", MonthLong));

    /// <summary>
    /// Status line — a draft's hint, or who approved the month and
    /// when it was paid.
    /// </summary>
    public string Subtitle
    {
        get
        {
            var r = Run;
            if (r is null) return "";
            if (r.Status == "draft") return "Draft — adjust, then approve. Approved payslips cannot change.";
            // Run came from Data, so Data is non-null here.
            var by = Data!.ApprovedBy;
            // A null or empty approver name falls back to the plain "Approved" text.
            var who = by is { Length: > 0 } s ? L.T("Approved by :name", ("name", s)) : L.Instance.Get("Approved");
            var paid = r.PaidOn;
            // An approved run with a PaidOn value gives "Approved by <name> · paid <date>". When
            // PaidOn is null or empty, the paid part is left off.
            return who + (paid is { Length: > 0 } ? " · " + L.T("paid :date", ("date", PayrollViewModel.MonthText(paid, "d MMM yyyy"))) : "");
        }
    }

    /// <summary>
    /// Actions — back, and the two slip exports while the month is
    /// no longer a draft.
    /// </summary>
    public IReadOnlyList<PageAction> Actions => IsDraft || Run is null
        ? [new PageAction("Payroll", "arrow-left", BackCommand)]
        :
        [
            new PageAction("Payroll", "arrow-left", BackCommand),
            new PageAction("Payslips", "printer", PayslipsCommand),
            new PageAction("Bank sheet", "file-csv", BankSheetCommand),
        ];

    /// <summary>
    /// Status is compared with lowercase literals, so a paid run, or any status other than draft
    /// and approved, makes both flags false.
    /// </summary>
    public bool IsDraft => Run?.Status == "draft";

    public bool IsApproved => Run?.Status == "approved";

    public string RunStatus => Run?.Status ?? "";

    public string StatusText => Run is { } r ? PayrollViewModel.StatusText(r.Status) : "";

    /// <summary>
    /// The server's single CanApprove flag gates both approving and marking paid, each only in its
    /// own status.
    /// </summary>
    public bool CanApprove => IsDraft && (Data?.CanApprove ?? false);

    public bool CanMarkPaid => IsApproved && (Data?.CanApprove ?? false);

    /// <summary>
    /// A draft that this user may not approve waits for someone who can.
    /// </summary>
    public bool OwnerApproves => IsDraft && Data?.CanApprove != true;

    public string NetFigure => Run is { } r ? Pkr.Format(r.Net) : "";

    public string NetSub => Run is { } r
        ? L.T(":n staff · :month", ("n", r.StaffCount), ("month", MonthLong))
        : "";

    public string GrossFigure => Run is { } r ? Pkr.Format(r.Gross) : "";

    public string DeductionsFigure => Run is { } r ? Pkr.Format(r.Deductions) : "";

    public string TotalNet => Run is { } r ? PayrollViewModel.N(r.Net) : "";

    /// <summary>
    /// Column headers, upper-cased in the current culture; a draft's
    /// editing columns carry a fuller name.
    /// </summary>
    public string UnpaidHead => L.Instance.Get(IsDraft ? "Unpaid days" : "Unpaid").ToUpper(L.Instance.Culture);

    public string BonusHead => L.Instance.Get(IsDraft ? "Bonus · other deduction" : "Bonus / other").ToUpper(L.Instance.Culture);

    /// <summary>
    /// In a draft the bonus column widens to 196 for the edit boxes and an 80-wide save column
    /// appears. Otherwise the save column collapses to zero width.
    /// </summary>
    public GridLength BonusWidth => new(IsDraft ? 196 : 130);

    public GridLength SaveWidth => new(IsDraft ? 80 : 0);

    public string ApproveQuestion => Data is null ? "" : L.T("Approve :month payroll? Payslips cannot change afterwards.", ("month", PayrollViewModel.MonthText(Data.Month, "MMMM")));

    public string FootNote
    {
        get
        {
            // The slice needs Month to be at least ten characters. For example, a February in a
            // leap year gives 29, and a null Data or an unparseable prefix gives 30.
            var days = Data is not null
                && DateTime.TryParseExact(Data.Month[..10], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var m)
                ? DateTime.DaysInMonth(m.Year, m.Month) : 30;
            return L.T("An unpaid day is basic ÷ :days days. Joiners and leavers are paid for the days they were on staff. Advances are recovered when the payroll is marked paid.", ("days", days));
        }
    }

    // ---- actions --------------------------------------------------------

    public async Task LoadAsync()
    {
        if (RunId.Length == 0) return;
        // Error is not cleared here, so a message set before a reload remains after it.
        try { Data = await _api.PayrollRunAsync(RunId); }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    private void Changed(PayrollChanged r)
    {
        // Assigning Data runs OnDataChanged, which refreshes the rows and every derived property
        // from the server's answer.
        Data = r.Page;
        Status = L.Error(r.Message, r.Template, r.Args);
    }

    /// <summary>
    /// Reads a typed amount. "" → zero, not an error; anything
    /// unreadable is -1.
    /// </summary>
    internal static decimal ParseAmount(string s)
    {
        // Whitespace also counts as blank. Otherwise parsing uses the invariant culture with
        // NumberStyles.Number, so " 2.5 " gives 2.5, "+3" gives 3, "1,500" gives 1500 and "abc"
        // gives -1.
        if (string.IsNullOrWhiteSpace(s)) return 0m;
        // A leading "+" is allowed.
        return decimal.TryParse(s.Trim().TrimStart('+'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : -1;
    }

    /// <summary>
    /// Save one slip's adjustments; the server's answer replaces the page.
    /// </summary>
    public async Task<bool> SaveSlipAsync(PayslipRow row)
    {
        Error = null;
        Status = null;
        // The busy flag is per row, so only the saved row shows progress. After a successful save,
        // Changed has already replaced Rows, so the reset in finally lands on the detached row
        // object.
        row.Saving = true;
        try
        {
            // Each box is parsed on its own, and an unreadable value is sent as -1. The note is
            // passed through unchanged.
            var r = await _api.AdjustPayslipAsync(row.P.Id, ParseAmount(row.UnpaidDays), ParseAmount(row.Bonus), ParseAmount(row.Other), row.P.Note);
            Changed(r);
            return true;
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); return false; }
        finally { row.Saving = false; }
    }

    /// <summary>
    /// This wrapper lets the view bind a command that takes the row as its parameter. The bool
    /// result is dropped here.
    /// </summary>
    [RelayCommand]
    private Task SaveAsync(PayslipRow row) => SaveSlipAsync(row);

    /// <summary>
    /// This command and CancelApprove only toggle the confirmation panel; ApproveAsync sends the
    /// request.
    /// </summary>
    [RelayCommand]
    private void AskApprove() => ConfirmApprove = true;

    [RelayCommand]
    private void CancelApprove() => ConfirmApprove = false;

    /// <summary>
    /// Approve the month. Not reversible; the question panel says so.
    /// </summary>
    [RelayCommand]
    private async Task ApproveAsync()
    {
        if (Run is null) return;
        Error = null;
        Status = null;
        Busy = true;
        try
        {
            // Run.Id is read before the await, from the page that is showing.
            Changed(await _api.ApprovePayrollAsync(Run.Id));
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally
        {
            Busy = false;
            // The panel closes on both success and failure; on success OnDataChanged has already
            // closed it too.
            ConfirmApprove = false;
        }
    }

    /// <summary>
    /// Mark the approved month paid on the chosen date.
    /// </summary>
    [RelayCommand]
    private async Task MarkPaidAsync()
    {
        if (Run is null) return;
        Error = null;
        Status = null;
        Busy = true;
        // Only the date part of PaidOn is sent, and its time of day is discarded.
        try { Changed(await _api.MarkPayrollPaidAsync(Run.Id, DateOnly.FromDateTime(PaidOn ?? DateTime.Today))); }
        catch (ApiException ex)
        {
            Error = ApiErrorText.Text(ex);
            // The page is stale; reload it.
            if (ex.Code == "not_approved") await LoadAsync();
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Prepare the month again.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (Data is null) return;
        Error = null;
        Status = null;
        Busy = true;
        // The first seven characters of Month give the year and month, and the freshly prepared
        // page replaces this one through Changed.
        try { Changed(await _api.PreparePayrollAsync(Data.Month[..7])); }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Open the month's payslips in a print window.
    /// </summary>
    public async Task<PayrollPrintWindow?> PrintPayslipsAsync()
    {
        if (Run is null) return null;
        Error = null;
        try
        {
            // The main window is captured before the await so it can own the print window.
            var owner = Application.Current.MainWindow;
            var api = _api;
            var r = await _api.PrintPayslipsAsync(Run.Id);
            // The window is returned for callers that want it; PayslipsAsync ignores the result.
            return PayrollPrintWindow.OpenPayslips(owner, api, r);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); return null; }
    }

    [RelayCommand]
    private Task PayslipsAsync() => PrintPayslipsAsync();

    /// <summary>
    /// Save the month's bank sheet as a CSV file, written as the
    /// bytes the server sends.
    /// </summary>
    [RelayCommand]
    private async Task BankSheetAsync()
    {
        if (Data is null) return;
        Error = null;
        try
        {
            // The sheet is downloaded before the dialog opens, so a cancelled dialog throws the
            // bytes away and sets no status.
            var bytes = await _api.PayrollBankSheetAsync(Data.Run.Id);
            var dialog = new SaveFileDialog
            {
                FileName = "salaries-" + Data.Month[..7] + ".csv",
                Filter = "CSV|*.csv",
            };
            if (dialog.ShowDialog() != true) return;
            // Failures while writing the file are caught below, and their message is shown in
            // Error.
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            Status = L.T("Saved :file", ("file", Path.GetFileName(dialog.FileName)));
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Error = ex.Message; }
    }

    [RelayCommand]
    private Task BackAsync() => _services.GetRequiredService<ShellViewModel>().OpenAsync("payroll");
}

/// <summary>One pay roll month's card on the register</summary>
public sealed class PayrollMonthCard(string ym, PayrollRun? run)
{
    public string Ym { get; } = ym;

    public PayrollRun? Run { get; } = run;

    /// <summary>
    /// Ym holds only the year and month, so "-01" is appended to give MonthText a full date.
    /// </summary>
    public string MonthText => PayrollViewModel.MonthText(Ym + "-01", "MMMM yyyy");

    /// <summary>
    /// A month with no run has not been prepared, and its status, net and sub texts are then empty.
    /// </summary>
    public bool Prepared => Run is not null;

    public string Status => Run?.Status ?? "";

    public string StatusText => Run is { } r ? PayrollViewModel.StatusText(r.Status) : "";

    public string NetText => Run is { } r ? Pkr.Format(r.Net) : "";

    /// <summary>Net first — what the school actually pays.</summary>
    public string SubText => Run is { } r ? L.T("net to :n staff · gross :gross", ("n", r.StaffCount), ("gross", PayrollViewModel.N(r.Gross))) : "";
}

/// <summary>One prepared month on the register</summary>
public sealed class PayrollRunRow(PayrollRun run)
{
    public PayrollRun Run { get; } = run;

    public string MonthText => PayrollViewModel.MonthText(Run.Month, "MMMM yyyy");

    public string Status => Run.Status;

    public string StatusText => PayrollViewModel.StatusText(Run.Status);

    /// <summary>
    /// The staff count is formatted with the invariant culture, so it does not change with the UI
    /// language.
    /// </summary>
    public string StaffText => Run.StaffCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string NetText => PayrollViewModel.N(Run.Net);
}
