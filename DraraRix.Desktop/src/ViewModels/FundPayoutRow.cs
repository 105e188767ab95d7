/*
 * Presents one fund payout for binding: a headline of the name and the summed employee and
 * employer amounts, a detail line built from optional fields, and observable reversal state for
 * approvers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class FundPayoutRow : ObservableObject
{
    public FundPayoutRow(FundPayout p, bool canApprove) { P = p; _canApprove = canApprove; _reason = ""; }
    public FundPayout P { get; }
    public string Head => P.FullName + " · " + Pkr.Format(P.Employee + P.Employer);
    /// <summary>
    /// Voucher and method parts appear only when non-empty, and any method other than "bank" is
    /// labelled Cash.
    /// </summary>
    public string Sub  => P.Note + " · " + (P.EntryDate != null ? PayrollViewModel.MonthText(P.EntryDate, "d MMM yyyy") : "")
                          + (P.VoucherNo is { Length: > 0 } ? " · " + L.T("voucher :no", ("no", P.VoucherNo)) : "")
                          + (P.Method is { Length: > 0 } ? " · " + L.Instance.Get(P.Method == "bank" ? "Bank" : "Cash") : "");
    public bool CanReverse => _canApprove && !P.Reversed;
    [ObservableProperty] bool _reverseOpen;
    [ObservableProperty] string _reason;
    bool _canApprove;
}
