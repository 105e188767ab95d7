/*
 * Wraps one Payslip as a grid row: the officer's unpaid days, bonus and other deduction are held
 * as editable text, and any edit after construction sets Dirty. The remaining properties are
 * read-only display strings built from the wrapped payslip's own figures, not from the edited
 * text.
 */
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>A payslip row with editable <b>Unpaid Days</b> / bonus / other-deduction, as the payroll
/// officer types them; any edit marks the row dirty.</summary>
public sealed partial class PayslipRow : ObservableObject
{
    [ObservableProperty] private string _unpaidDays;
    [ObservableProperty] private string _bonus;
    [ObservableProperty] private string _other;
    [ObservableProperty] private bool _dirty;
    [ObservableProperty] private bool _saving;
    /// <summary>
    /// Starts true so the constructor's initial assignments, which run the change hooks, leave
    /// Dirty false; it is cleared at the constructor's end.
    /// </summary>
    private bool _loading = true;

    public Payslip P { get; }
    public bool Draft { get; }

    public PayslipRow(Payslip p, bool draft)
    {
        P = p; Draft = draft;
        // Zero or negative values show as an empty box; invariant "0.##" gives 3 → "3", 2.5 →
        // "2.5", 1.234 → "1.23".
        UnpaidDays = p.UnpaidDays > 0 ? p.UnpaidDays.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
        Bonus = p.Bonus > 0 ? p.Bonus.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
        Other = p.OtherDeduction > 0 ? p.OtherDeduction.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
        _loading = false;
    }

    private void Touch() { if (!_loading) Dirty = true; }

    partial void OnUnpaidDaysChanged(string value) => Touch();
    partial void OnBonusChanged(string value) => Touch();
    partial void OnOtherChanged(string value) => Touch();

    private static string N(decimal v) => PayrollViewModel.N(v);

    public string Sub => $"{P.EmployeeNo} · {P.Designation}{(string.IsNullOrEmpty(P.Note) ? "" : " · " + P.Note)}";
    public string BasicText => N(P.Basic);
    public string AllowancesText => N(P.AllowanceList.Sum(a => a.Amount));
    public string UnpaidDeductionText => P.UnpaidDeduction <= 0 ? "" : "− " + N(P.UnpaidDeduction);
    /// <summary>
    /// Unlike UnpaidDeductionText, which shows nothing, a zero or negative advance shows a dash.
    /// </summary>
    public string AdvanceText => P.AdvanceRecovery <= 0 ? "—" : "− " + N(P.AdvanceRecovery);
    public string UnpaidText => P.UnpaidDeduction <= 0 ? "—" : L.T(":n d", ("n", P.UnpaidDays.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))) + " · − " + N(P.UnpaidDeduction);
    public string BonusOtherText => (P.Bonus > 0 ? "+ " + N(P.Bonus) : "") + (P.OtherDeduction > 0 ? " − " + N(P.OtherDeduction) : "");
    public string NetText => N(P.Net);
    /// <summary>
    /// Zero tax or PF entries become null and are filtered out, so with both zero the text is
    /// empty.
    /// </summary>
    public string DeductionsText => string.Join(" · ", new[]
    {
        P.IncomeTax > 0 ? L.T("tax :amount", ("amount", N(P.IncomeTax))) : null,
        P.PfEmployee > 0 ? L.T("PF :amount", ("amount", N(P.PfEmployee))) : null,
    }.Where(x => x != null));
}
