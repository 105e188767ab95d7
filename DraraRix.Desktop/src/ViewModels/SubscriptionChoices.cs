using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>One row of the bills list.</summary>
public sealed partial class InvoiceItem(SubscriptionInvoice i, Func<InvoiceItem, Task> pay) : ObservableObject
{
    public SubscriptionInvoice I { get; } = i;

    //'' 'INV-1 · Standard Yearly' — the number, then the plan and cycle or the add-on it bills
    public string Title => I.Number + " · " + (string.IsNullOrEmpty(I.AddonCode) ? (I.PlanCode.Length > 0 ? char.ToUpperInvariant(I.PlanCode[0]) + I.PlanCode[1..] : "") + " " + L.Instance.Get(I.Cycle)
        : L.Instance.Get(I.AddonCode == "cloud_sync" ? "Cloud sync, parent portal & Parent app" : I.AddonCode));
    //'' 01 Jul – 30 Jun · due 29 Jun' — the cycle it pays for, and when
    public string Period => AutoDirection.Ltr(string.Create(CultureInfo.InvariantCulture, $"{I.PeriodFrom:dd MMM yyyy} – {(I.Cycle == "lifetime" ? L.Instance.Get("for life") : I.PeriodTo.ToString("dd MMM yyyy", CultureInfo.InvariantCulture))}")) + " · " + L.T("due :date", ("date", AutoDirection.Ltr(I.DueOn.ToString("dd MMM", CultureInfo.InvariantCulture))));
    /// <summary>
    /// Amount is what is owed after any coupon. When ListAmount is missing, the discount line
    /// rebuilds the list price as Amount + Discount. For example, 7,500 + 1,500 shows as Rs 9,000.
    /// </summary>
    public string Amount => "Rs " + SubscriptionViewModel.Number(I.Amount);
    //'' 'Rs 9,000 − FLAT50 Rs 1,500' beneath the price — how much did the code take off
    public string Discount => I.Discount > 0 ? "Rs " + SubscriptionViewModel.Number(I.ListAmount ?? I.Amount + I.Discount) + " − " + I.CouponCode + " Rs " + SubscriptionViewModel.Number(I.Discount) : "";
    //''' Drives which block the row shows — paid, a reference to check, or just what the invoice says.
    public bool Paid => I.Status == "paid";
    public bool Submitted => I.Status == "submitted";
    public bool Issued => I.Status == "issued";
    /// <summary>
    /// Any status outside paid, submitted and issued lands here, including an empty one. OtherText
    /// then shows it with its first letter capitalised.
    /// </summary>
    public bool Other => !Paid && !Submitted && !Issued;
    public string SubmittedText => L.T("Reference sent — :ref", ("ref", I.SubmittedReference!));
    //''' The status word for anything that is not one of the three above
    public string OtherText => L.Instance.Get(I.Status.Length > 0 ? char.ToUpperInvariant(I.Status[0]) + I.Status[1..] : "");
    public string Note => I.Note ?? "";
    //''' Red when the invoice is still issued and waiting on payment, neutral otherwise.
    public bool NoteRed => Issued;

    /// <summary>
    /// The command is built once and cached, so the binding keeps one instance. The row hands
    /// itself to the callback, so the owner knows which bill to pay.
    /// </summary>
    public IAsyncRelayCommand PayCommand => _pay ??= new AsyncRelayCommand(() => pay(this));
    IAsyncRelayCommand? _pay;

    //''' What the person typed for the proof of it.
    [ObservableProperty] string _reference = "";
}

/// <summary>One plan in the picker.</summary>
public sealed partial class PlanChoice(SubscriptionPlan p, string cycle, int? owned = null) : ObservableObject
{
    public SubscriptionPlan P { get; } = p;
    public string Code => P.Code;

    [ObservableProperty] bool _selected;

    //''' Which price the row shows — monthly or yearly.
    [ObservableProperty] string _cycle = cycle;
    /// <summary>
    /// Price reads Cycle, so switching monthly/yearly must also refresh Price. In Price, a yearly
    /// view of a plan with a monthly but no yearly figure shows Rs 0. An offline upgrade shows the
    /// difference, e.g. lifetime 375,000 less owned 250,000 gives "+ Rs 125,000".
    /// </summary>
    partial void OnCycleChanged(string value) => OnPropertyChanged(nameof(Price));

    //'' 'Rs 900/mo' · 'Rs 9,000/yr' · 'Rs 375,000 once' — or '+ Rs …', what an upgrade from the owned edition adds.
    public string Price => P.Edition == "offline"
        ? (P.Lifetime is int l ? (owned is int o ? L.T("+ Rs :amount", ("amount", (l - o).ToString("#,0", CultureInfo.InvariantCulture))) : L.T("Rs :amount once", ("amount", l.ToString("#,0", CultureInfo.InvariantCulture))))
            : L.Instance.Get("Custom"))
        : (P.Monthly is int m ? (Cycle == "yearly" ? L.T("Rs :amount/yr", ("amount", (P.Yearly ?? 0).ToString("#,0", CultureInfo.InvariantCulture))) : L.T("Rs :amount/mo", ("amount", m.ToString("#,0", CultureInfo.InvariantCulture)))) : L.Instance.Get("By agreement"));
    //'' school · campuses · students' — what the plan is for, under the name
    public string Detail => L.Instance.Get(P.Blurb) + " · " + (P.Campuses is int c ? L.T(c > 1 ? ":n campuses" : ":n campus", ("n", c)) : L.Instance.Get("any campuses")) + " · " + (P.Students is int s ? L.T(":n students", ("n", s.ToString("#,0", CultureInfo.InvariantCulture))) : L.Instance.Get("any size"));
}

/// <summary>One add-on, as it applies to this school.</summary>
public sealed class AddonChoice(SubscriptionAddon a, string until, Func<AddonChoice, Task> ask)
{
    public SubscriptionAddon A { get; } = a;
    public string Name => L.Instance.Get(A.Name);
    public string Blurb => L.Instance.Get(A.Blurb);

    //'' 'Until 4 Jul 2026' — the year the school has already paid for, which is what decides the button.
    public bool Live => until is { Length: >= 10 } u && string.CompareOrdinal(u[..10], DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) >= 0;
    /// <summary>
    /// Live compares the first ten characters of until with today as yyyy-MM-dd. Ordinal order
    /// matches date order only for that fixed-width form. A value shorter than ten characters is
    /// never live, so the badge falls back to "Add-on". The date itself still counts as paid up.
    /// </summary>
    public string BadgeText => Live ? L.T("Until :date", ("date", AutoDirection.Ltr(SubscriptionViewModel.Date(until, "dd MMM yyyy")))) : L.Instance.Get("Add-on");
    public string Price => A.Yearly is int y ? L.T("Rs :amount a year", ("amount", y.ToString("#,0", CultureInfo.InvariantCulture))) : L.Instance.Get("By agreement");
    public string ButtonText => L.Instance.Get(Live ? "Renew for another year" : "Ask for this add-on");
    /// <summary>
    /// Cached the same way as PayCommand. The callback receives this add-on row.
    /// </summary>
    public IAsyncRelayCommand AskCommand => _ask ??= new AsyncRelayCommand(() => ask(this));
    IAsyncRelayCommand? _ask;
}

/// <summary>One timetabled period today, with the two answers you can give it.</summary>
public sealed partial class SubstitutionItem(SubstitutionEntry e, System.Collections.Generic.IReadOnlyList<Choice> free, System.Collections.Generic.IReadOnlyList<Choice> rooms) : ObservableObject
{
    public SubstitutionEntry E { get; } = e;
    /// <summary>
    /// Shown as P followed by the period number, e.g. P3.
    /// </summary>
    public string Period => "P" + E.PeriodNo;
    public string Sub => E.Subject + (string.IsNullOrEmpty(E.Room) ? "" : " · " + E.Room);
    public bool Cancelled => E.Cancelled == true;
    /// <summary>
    /// A cancellation outranks a named substitute. A period marked cancelled never reads as
    /// covered, even if Substitute is filled in.
    /// </summary>
    public bool Covered => !Cancelled && !string.IsNullOrEmpty(E.Substitute);
    //''' Still as timetabled — the form to fill in is showing.
    public bool AsTimetabled => !Cancelled && !Covered;
    public bool HasNewRoom => Covered && !string.IsNullOrEmpty(E.NewRoom);
    public string CoveredText => L.T("Covered by :name", ("name", E.Substitute!));
    //''' Off either way — the button puts back whichever answer was given.
    public bool CanUndo => Cancelled || Covered;
    //''' Who is free to cover it, and what rooms there are.
    public System.Collections.Generic.IReadOnlyList<Choice> Free { get; } = free;
    public System.Collections.Generic.IReadOnlyList<Choice> Rooms { get; } = rooms;
    //''' Names who it is covering for, so the row still says who was expected to be here.
    public string SubstituteLabel => L.T("Substitute for :name, period :n", ("name", E.Teacher), ("n", E.PeriodNo));
    [ObservableProperty] string _substituteId = "";
    [ObservableProperty] string _roomId = "";
    [ObservableProperty] string _reason = "";

    /// <summary>
    /// A cleared combo box can push null back through the binding. Resetting it to the empty string
    /// keeps SubstituteId non-null, so readers only need an emptiness check.
    /// </summary>
    partial void OnSubstituteIdChanged(string? value) { if (value is null) SubstituteId = ""; }
    /// <summary>
    /// Same rule for the room. "No new room" is always the empty string, never null.
    /// </summary>
    partial void OnRoomIdChanged(string? value) { if (value is null) RoomId = ""; }
}
