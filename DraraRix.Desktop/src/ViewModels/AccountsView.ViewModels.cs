/*
 * Wraps voucher and account-head records as bindable rows, plus small records holding precomputed
 * chart and list values. VoucherItem derives its texts, sign, tone and void eligibility from one
 * VoucherRow, a kind-to-label map and a permission flag; only its void panel state and reason are
 * editable. HeadRow copies a head's name and active flag into editable fields and reports Dirty
 * whenever either differs from the head.
 */
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

public sealed partial class VoucherItem : ObservableObject
{
    private readonly IReadOnlyDictionary<string, string> _kinds;
    private readonly bool _canVoid;

    public VoucherItem(VoucherRow v, IReadOnlyDictionary<string, string> kinds,
        bool canVoid, bool justSaved)
    {
        _kinds   = kinds;
        _canVoid = canVoid;
        V        = v;
        JustSaved = justSaved;
        _reason  = "";
    }

    public VoucherRow V { get; }

    public string No     => V.VoucherNo;
    public bool   IsVoid => V.Status == "voided";
    public bool   JustSaved { get; }

    public string Sub =>
        AccountsFormat.D(V.EntryDate, "d MMM") + " · " + (V.ByName ?? L.Instance.Get("System"));

    /// <summary>
    /// A head name wins; otherwise the kind is looked up in the map, falling back to the raw kind,
    /// so an unmapped "transfer" yields "transfer".
    /// </summary>
    public string HeadText => V.Head ?? L.Instance.Get(_kinds.GetValueOrDefault(V.Kind, V.Kind));
    public bool   IsPayroll => V.PayrollRunId != null;
    public string Party     => V.Party ?? "";
    public string Note      => V.Note ?? "";
    public string VoidReason => IsVoid ? (V.VoidReason ?? "") : "";

    public string Via
    {
        get
        {
            var m = L.Instance;
            // Deposits and withdrawals get fixed texts; other kinds show the method with its first
            // letter upper-cased ("cash" becomes "Cash"), and an empty method is passed on without
            // indexing it.
            return m.Get(V.Kind == "deposit"    ? "Cash → bank"
                  : V.Kind == "withdrawal" ? "Bank → cash"
                  : V.Method.Length > 0 ? char.ToUpperInvariant(V.Method[0]) + V.Method[1..]
                  : V.Method);
        }
    }

    public string Reference  => V.Reference ?? "";
    /// <summary>
    /// Kinds other than expense, income and opening get no sign but keep the leading space.
    /// </summary>
    public string AmountText =>
        (V.Kind == "expense" ? "−" : V.Kind is "income" or "opening" ? "+" : "")
        + " " + AccountsFormat.N(V.Amount);

    public string Tone => IsVoid ? "void"
        : V.Kind is "expense" or "income" ? V.Kind
        : "other";

    public bool HasBill  => V.HasAttachment;
    /// <summary>
    /// A payroll-linked voucher is never voidable here, whatever the permission.
    /// </summary>
    public bool CanVoid  => _canVoid && !IsVoid && V.PayrollRunId == null;
    public string VoidLabel => L.T("Why void :no?", ("no", V.VoucherNo));

    [ObservableProperty] private bool   _voidOpen;
    [ObservableProperty] private string _reason;
}

public sealed record TrendItem(string Month, string Label,
    double IncomeHeight, double ExpenseHeight,
    bool IsCurrent, string SurplusText, bool Positive, string Tip);

public sealed record SpendItem(string Name, string AmountText, string Pct,
    GridLength Bar, GridLength Rest);

public sealed record HeadOption(string Id, string Name);

public sealed partial class HeadRow : ObservableObject
{
    public HeadRow(AccountHead h, bool canEdit)
    {
        Head    = h;
        CanEdit = canEdit;
        // Seeding from the head makes Dirty start false.
        _name   = h.Name;
        _active = h.IsActive;
    }

    public AccountHead Head    { get; }
    public bool        CanEdit { get; }

    public bool IsSystem   => Head.SystemKey != null;
    public bool ShowsToggle => !IsSystem;
    public bool Struck     => !Head.IsActive;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Dirty))]
    private string _name;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Dirty))]
    private bool _active;

    /// <summary>
    /// Head never changes here, so undoing both edits clears Dirty.
    /// </summary>
    public bool Dirty => Name != Head.Name || Active != Head.IsActive;
}
