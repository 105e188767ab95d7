/*
 * Drives one page that shows a tax year's withheld and deposited tax, its year-end certificates,
 * and the provident-fund members, loans and payouts, all loaded from the API as one snapshot.
 * Setting Data rebuilds every row collection, refills the year box and raises change notices for
 * the derived figures. Picking another year reloads through LoadYearAsync. Each write command goes
 * through Act, which calls the API, reloads the year on show and then shows the server's reply.
 * The toggle commands keep inline forms open one at a time per list.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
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
/// Both halves of the reserved deductions, behind one tab: Tax withheld (admin
/// deposits at NTN level while certificates go out per teacher at CNIC level)
/// and the provident-fund ledger.
/// </summary>
public sealed partial class TaxFundViewModel : ObservableObject, IPage
{
    private readonly DraraRixApi api;
    /// <summary>
    /// Used only to resolve the shell view model when the Payroll action runs.
    /// </summary>
    private readonly IServiceProvider services;

    public TaxFundViewModel(DraraRixApi api, IServiceProvider services)
    {
        this.api = api;
        this.services = services;
    }

    public string Key => "taxfund";
    public string Title => "Tax & provident fund";

    /// <summary>
    /// With Year 2025 this reads "1 July 2024 – 30 June 2025", so a tax year is named by the June
    /// it ends in.
    /// </summary>
    public string Subtitle => Data is { } d
        ? L.T("Tax year :year · 1 July :from – 30 June :to", ("year", d.Year), ("from", d.Year - 1), ("to", d.Year))
        : "";

    /// <summary>
    /// Builds a new array on every read, bound to PayrollCommand.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<PageAction> Actions => new[]
    {
        new PageAction("Payroll", "money-wavy", PayrollCommand, false),
    };

    public ObservableCollection<TaxYearChoice> Years { get; } = new();
    public ObservableCollection<TaxMonthRow> Months { get; } = new();
    public ObservableCollection<TaxCertificateRow> Certificates { get; } = new();
    public ObservableCollection<FundMemberRow> Members { get; } = new();
    public ObservableCollection<FundLoanRow> Loans { get; } = new();
    public ObservableCollection<FundPayoutRow> Payouts { get; } = new();

    public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> Methods { get; } =
        new[] { new System.Collections.Generic.KeyValuePair<string, string>("bank", L.Instance.Get("Bank")),
                new System.Collections.Generic.KeyValuePair<string, string>("cash", L.Instance.Get("Cash")) };

    // ── Figures ──
    public string WithheldFigure => Data is { } t ? Pkr.Format(t.Tax.Totals.Withheld) : "";
    public string DepositedFigure => Data is { } t ? Pkr.Format(t.Tax.Totals.Deposited) : "";
    /// <summary>
    /// With 50,000 withheld and 42,000 deposited the gap is 8,000 and GapLeft is true. A zero or
    /// negative gap shows "Nothing left to deposit".
    /// </summary>
    private decimal Gap => Data is { } t ? t.Tax.Totals.Withheld - t.Tax.Totals.Deposited : 0;
    public bool GapLeft => Gap > 0;
    public string GapText => Gap > 0 ? L.T(":amount still to deposit", ("amount", Pkr.Format(Gap))) : L.Instance.Get("Nothing left to deposit");
    /// <summary>
    /// Reads the Certificates collection, so it only refreshes when OnDataChanged raises its notice
    /// after the collection has been refilled.
    /// </summary>
    public string CertificateCount => Certificates.Count.ToString(CultureInfo.InvariantCulture);
    public string FundFigure => Data is { } t ? Pkr.Format(t.Fund.Total) : "";
    /// <summary>
    /// Counts only members with a positive balance, while the Members collection holds every member
    /// the server sends.
    /// </summary>
    public string MembersText => Data is { } t ? L.T(":n members", ("n", t.Fund.Members.Count(m => m.Balance > 0))) : "";
    public string TotalWithheld => Data is { } t ? PayrollViewModel.N(t.Tax.Totals.Withheld) : "";

    public bool HasCertificates => Certificates.Count > 0;
    public bool NoNtn => Data is { } t && string.IsNullOrWhiteSpace(t.Ntn);
    public bool HasMembers => Members.Count > 0;
    public bool HasLoans => Loans.Count > 0;
    public bool HasPayouts => Payouts.Count > 0;

    // Year changes reload; while the page builds the year box the handler is
    // held back so it cannot fire into a half-built page.
    private bool _loading;

    /// <summary>
    /// Every setter rebuilds the page through OnDataChanged.
    /// </summary>
    [ObservableProperty] private TaxAndFundPage? _data;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private TaxYearChoice? _year;

    /// <summary>
    /// Reloads the year already on show. On the first load Data is null, so null goes to the
    /// server.
    /// </summary>
    public Task LoadAsync() => LoadYearAsync(Data?.Year);

    public async Task LoadYearAsync(int? year)
    {
        Error = null;
        // On failure Data keeps its old value, so the last good figures stay on screen beside the
        // Error text.
        try { Data = await api.TaxAndFundAsync(year); }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
    }

    /// <summary>
    /// Runs one write, then reloads the page. A rejection - a teacher with no
    /// CNIC, an overdrawn fund, money that has already gone - never reloads
    /// over its own message.
    /// </summary>
    private async Task Act(Func<Task<StaffAction>> run)
    {
        Error = null;
        Status = null;
        Busy = true;
        try
        {
            // If run throws, the reload is skipped, so Error from the rejection is the only thing
            // that changes.
            var result = await run();
            await LoadYearAsync(Data?.Year);
            // The reply is set only after the reload. If the reload itself failed, its Error shows
            // next to this Status.
            Status = L.Error(result.Message, result.Template, result.Args);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); }
        finally { Busy = false; }
    }

    // ── Tax: one expanded form at a time ──

    [RelayCommand]
    private void ToggleMonth(TaxMonthRow row)
    {
        // The new state is read before the loop closes every row. Read afterwards it would always
        // be true, and an open row could never be closed by clicking it again.
        var open = !row.Open;
        foreach (var m in Months) m.Open = false;
        row.Open = open;
    }

    [RelayCommand]
    private Task RecordDepositAsync(TaxMonthRow row)
        => Act(() => api.RecordTaxDepositAsync(row.M.Month[..7], row.CprNo.Trim(), Day(row.DepositedOn),
            Amt(row.Amount), row.Method));

    [RelayCommand]
    private Task VoidDepositAsync(TaxMonthRow row)
        => row.M.Deposit is { } d ? Act(() => api.VoidTaxDepositAsync(d.Id, row.Reason.Trim())) : Task.CompletedTask;

    // ── Year-end certificates ──

    public async Task<PayrollPrintWindow?> PrintCertificatesAsync(string? staffId = null)
    {
        // Returns null when nothing is loaded or the API rejects the request. A null staffId asks
        // for every certificate in the year; an id asks for that teacher's only.
        if (Data is null) return null;
        Error = null;
        try
        {
            var owner = Application.Current.MainWindow;
            var printed = await api.PrintTaxCertificatesAsync(Data.Year, staffId);
            // The owner is the main window, read on each call.
            return PayrollPrintWindow.OpenCertificates(owner, api, printed);
        }
        catch (ApiException ex) { Error = ApiErrorText.Text(ex); return null; }
    }

    [RelayCommand]
    private Task PrintAllAsync() => PrintCertificatesAsync();

    [RelayCommand]
    private Task CertificateAsync(TaxCertificateRow row) => PrintCertificatesAsync(row.C.Staff.Id);

    // ── Provident fund: one expanded form at a time ──

    [RelayCommand]
    private void TogglePay(FundMemberRow row)
    {
        var open = !row.PayOpen;
        // Closes both the pay and the lend forms on every member, so at most one form is open
        // across the whole list.
        foreach (var m in Members) { m.PayOpen = false; m.LendOpen = false; }
        row.PayOpen = open;
    }

    [RelayCommand]
    private void ToggleLend(FundMemberRow row)
    {
        var open = !row.LendOpen;
        foreach (var m in Members) { m.PayOpen = false; m.LendOpen = false; }
        row.LendOpen = open;
    }

    [RelayCommand]
    private Task PayOutAsync(FundMemberRow row)
        => Act(() => api.PayOutFundAsync(row.M.Staff.Id, Amt(row.PayAmount), row.PayMethod,
            Day(row.PaidOn), row.PayReason.Trim()));

    [RelayCommand]
    private Task GiveLoanAsync(FundMemberRow row)
        => Act(() => api.GiveFundLoanAsync(row.M.Staff.Id, Amt(row.LoanAmount), Amt(row.Monthly),
            row.LoanMethod, Day(row.GivenOn), row.LoanReason.Trim()));

    [RelayCommand]
    private void ToggleCancel(FundLoanRow row) => row.CancelOpen = !row.CancelOpen;

    [RelayCommand]
    private Task CancelLoanAsync(FundLoanRow row)
        => Act(() => api.CancelFundLoanAsync(row.Loan.Id, row.Reason.Trim()));

    [RelayCommand]
    private void ToggleReverse(FundPayoutRow row) => row.ReverseOpen = !row.ReverseOpen;

    [RelayCommand]
    private Task ReverseAsync(FundPayoutRow row)
        => Act(() => api.ReverseFundPayoutAsync(row.P.Id, row.Reason.Trim()));

    [RelayCommand]
    private Task PayrollAsync() => services.GetRequiredService<ShellViewModel>().OpenAsync("payroll");

    private static decimal Amt(string s)
        => decimal.TryParse(s.Trim(), System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : -1;

    /// <summary>
    /// A date the user left empty becomes today's date.
    /// </summary>
    private static DateOnly Day(DateTime? d) => DateOnly.FromDateTime(d ?? DateTime.Today);

    partial void OnDataChanged(TaxAndFundPage? value)
    {
        // The lists are cleared even when value is null, so a cleared page shows no stale rows.
        Months.Clear(); Certificates.Clear(); Members.Clear(); Loans.Clear(); Payouts.Clear();
        if (value is not null)
        {
            var can = value.CanApprove;
            foreach (var m in value.Tax.Months) Months.Add(new TaxMonthRow(m, can));
            foreach (var c in value.Certificates) Certificates.Add(new TaxCertificateRow(c));
            foreach (var m in value.Fund.Members) Members.Add(new FundMemberRow(m, can));
            foreach (var l in value.Fund.Loans) Loans.Add(new FundLoanRow(l, can));
            foreach (var p in value.Fund.Payouts) Payouts.Add(new FundPayoutRow(p, can));

            // Holds back OnYearChanged while Year is set below, so building the box does not start
            // a reload.
            _loading = true;
            Years.Clear();
            // Lists at most five years back from Current, never before 2024. Current 2027 gives
            // 2027, 2026, 2025 and 2024; Current 2030 gives 2030 down to 2026.
            for (var y = value.Current; y >= Math.Max(2024, value.Current - 4); y--) Years.Add(new TaxYearChoice(y));
            // Becomes null if the loaded year falls outside the listed range.
            Year = Years.FirstOrDefault(y => y.Year == value.Year);
            _loading = false;
        }

        // These properties are computed from Data and the collections, so they raise no notices of
        // their own.
        OnPropertyChanged(nameof(Subtitle)); OnPropertyChanged(nameof(WithheldFigure));
        OnPropertyChanged(nameof(DepositedFigure)); OnPropertyChanged(nameof(GapLeft));
        OnPropertyChanged(nameof(GapText)); OnPropertyChanged(nameof(CertificateCount));
        OnPropertyChanged(nameof(FundFigure)); OnPropertyChanged(nameof(MembersText));
        OnPropertyChanged(nameof(TotalWithheld));
        OnPropertyChanged(nameof(HasCertificates)); OnPropertyChanged(nameof(NoNtn));
        OnPropertyChanged(nameof(HasMembers)); OnPropertyChanged(nameof(HasLoans)); OnPropertyChanged(nameof(HasPayouts));
    }

    partial void OnYearChanged(TaxYearChoice? value)
    {
        // Skips the reload while the box is being rebuilt, when the selection is cleared, or when
        // the chosen year is already loaded.
        if (_loading || value is null || value.Year == Data?.Year) return;
        Status = null;
        // Fire-and-forget; an ApiException from the load lands in Error rather than escaping.
        _ = LoadYearAsync(value.Year);
    }
}
