using CommunityToolkit.Mvvm.ComponentModel;
using DraraRix.Client;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// A tax year the admin is looking at.
public sealed record TaxYearChoice(int Year)
{
    /// Labelled by the year's number.
    public string Text => L.T("Tax year :year", ("year", Year));
}

/// One month of the year on the income tax page: what was withheld, and whether it was
/// deposited.
public sealed partial class TaxMonthRow : ObservableObject
{
    private readonly bool canApprove;

    /// <summary>
    /// The approval flag is fixed at construction, so the Can* properties only change if the row is
    /// rebuilt with a new flag.
    /// </summary>
    public TaxMonthRow(TaxMonth m, bool canApprove)
    {
        this.canApprove = canApprove;
        M = m;

        _cprNo = "";
        // Form dates default to today; they are nullable so the picker can be cleared.
        _depositedOn = DateTime.Today;
        // Pre-fills the deposit amount with what was withheld, written with the invariant culture
        // so the text parses the same way whatever the user's locale; "0.##" keeps at most two
        // decimals and drops trailing zeros, so 1250.50 shows as "1250.5".
        _amount = m.Withheld.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        _method = "bank";
        _reason = "";
    }

    public TaxMonth M { get; }

    /// Whether the row's form is open.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecordOpen), nameof(VoidOpen))]
    private bool _open;

    public string MonthText => PayrollViewModel.MonthText(M.Month, "MMMM yyyy");

    /// <summary>
    /// A month with nobody taxed shows no staff line at all rather than "0 staff taxed".
    /// </summary>
    public string StaffText => M.Staff > 0 ? L.T(":n staff taxed", ("n", M.Staff)) : "";
    /// <summary>
    /// A zero withholding shows a dash instead of a formatted zero.
    /// </summary>
    public string WithheldText => M.Withheld > 0 ? PayrollViewModel.N(M.Withheld) : "—";

    public string State => M.State;
    /// <summary>
    /// Any state outside these four, including "upcoming", maps to an empty key, so the badge text
    /// stays blank.
    /// </summary>
    public string StateText => L.Instance.Get(M.State switch
    {
        "deposited" => "Deposited",
        "due" => "Not deposited",
        "differs" => "Amount differs",
        "none" => "Nothing withheld",
        _ => "",
    });

    /// The colour on the badge - every month but an upcoming one has one.
    public bool HasBadge => M.State != "upcoming";

    /// <summary>
    /// With no deposit recorded, both the CPR text and the rest of the line are empty, so nothing
    /// trails the badge.
    /// </summary>
    public string DepositText => M.Deposit?.CprNo ?? "";
    public string DepositRest => M.Deposit is { } d
        ? " · " + PayrollViewModel.MonthText(d.DepositedOn, "d MMM yyyy") + " · " + Pkr.Format(d.Amount)
        : "";

    /// Something has been withheld and no deposit is recorded for it yet.
    public bool CanRecord => canApprove && M.Deposit == null && M.Withheld > 0;

    /// Whether a wrongly recorded payment can be taken back.
    public bool CanVoid => canApprove && M.Deposit != null;

    /// <summary>
    /// The record and void forms are gated separately, so opening a row shows at most the form its
    /// deposit state allows: no deposit means record, a recorded deposit means void.
    /// </summary>
    public bool RecordOpen => Open && CanRecord;
    public bool VoidOpen => Open && CanVoid;

    /// The CPR number of the deposit.
    [ObservableProperty]
    private string _cprNo;

    /// The day it was deposited.
    [ObservableProperty]
    private DateTime? _depositedOn;

    /// What was paid over - what was withheld, until it is typed otherwise.
    [ObservableProperty]
    private string _amount;

    /// How it was sent.
    [ObservableProperty]
    private string _method;

    /// <summary>
    /// The reason is kept for voiding a recorded deposit.
    /// </summary>
    [ObservableProperty]
    private string _reason;
}

/// One certificate on the list - a staff member's year of tax, already worked out.
public sealed class TaxCertificateRow(TaxCertificate c)
{
    public TaxCertificate C { get; } = c;
    public string Name => C.Staff.FullName;
    public string Sub => L.T("Salary :gross · tax :tax",
        ("gross", PayrollViewModel.N(C.Gross)),
        ("tax", PayrollViewModel.N(C.Tax)));
    public string Undeposited => C.Undeposited > 0
        ? " · " + L.T(":n month(s) not deposited", ("n", C.Undeposited)) : "";
}

/// One member of the provident fund in the admin's view.
public sealed partial class FundMemberRow : ObservableObject
{
    private readonly bool canApprove;

    /// <summary>
    /// The payout form's fields come first, then the loan form's; the loan amount and monthly
    /// recovery start empty so nothing is lent by default.
    /// </summary>
    public FundMemberRow(FundMember m, bool canApprove)
    {
        this.canApprove = canApprove;
        M = m;

        // The payout amount starts at the whole balance, in the same invariant "0.##" form as the
        // tax deposit amount.
        _payAmount = m.Balance.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        _paidOn = DateTime.Today;
        _payMethod = "bank";
        _payReason = "";
        _loanAmount = "";
        _monthly = "";
        _givenOn = DateTime.Today;
        _loanMethod = "bank";
        _loanReason = "";
    }

    public FundMember M { get; }
    public string Name => M.Staff.FullName;
    public string Sub => M.Staff.EmployeeNo + " · " + M.Staff.Designation;
    public string LeftText => M.Staff.Status == "left" && M.Staff.LeftOn is { } d
        ? " · " + L.T("left :date", ("date", PayrollViewModel.MonthText(d, "d MMM yyyy"))) : "";

    public string EmployeeText => PayrollViewModel.N(M.Employee);
    public string EmployerText => PayrollViewModel.N(M.Employer);
    public string BalanceText => PayrollViewModel.N(M.Balance);

    public bool Owes => M.LoanOwed > 0;
    public string LoanText => M.LoanOwed > 0 ? PayrollViewModel.N(M.LoanOwed) : "—";
    public string PaidOutText => M.PaidOut > 0 ? PayrollViewModel.N(M.PaidOut) : "—";
    public string LoanLabel => L.T("Loan (up to :amount)", ("amount", PayrollViewModel.N(M.CanBorrow)));

    /// <summary>
    /// Lending needs an active staff member as well as room to borrow, so someone who has left can
    /// still be paid out but not lent to.
    /// </summary>
    public bool CanLend => canApprove && M.CanBorrow > 0 && M.Staff.Status == "active";
    public bool CanPay => canApprove && M.Balance > 0;

    [ObservableProperty]
    private bool _payOpen;

    [ObservableProperty]
    private bool _lendOpen;

    [ObservableProperty]
    private string _payAmount;
    [ObservableProperty]
    private DateTime? _paidOn;
    [ObservableProperty]
    private string _payMethod;
    [ObservableProperty]
    private string _payReason;

    [ObservableProperty]
    private string _loanAmount;
    [ObservableProperty]
    private string _monthly;
    [ObservableProperty]
    private DateTime? _givenOn;
    [ObservableProperty]
    private string _loanMethod;
    [ObservableProperty]
    private string _loanReason;
}

/// One loan in the ledger, with its progress and a cancel button when nothing has been
/// recovered against it yet.
public sealed partial class FundLoanRow : ObservableObject
{
    private readonly bool canApprove;

    public FundLoanRow(FundLoan l, bool canApprove)
    {
        this.canApprove = canApprove;
        Loan = l;
        _reason = "";
    }

    public FundLoan Loan { get; }
    public string Head => Loan.FullName + " · " + Pkr.Format(Loan.Amount);
    public string Sub => Loan.Reason
        + " · " + PayrollViewModel.MonthText(Loan.GivenOn, "d MMM yyyy")
        + (Loan.VoucherNo is { Length: > 0 } v ? " · " + L.T("voucher :no", ("no", v)) : "")
        + " · " + L.T(":amount a month", ("amount", PayrollViewModel.N(Loan.MonthlyRecovery)));

    /// <summary>
    /// Exactly one of these is true only while the status is one of these three strings.
    /// </summary>
    public bool IsOpen => Loan.Status == "open";
    public bool Repaid => Loan.Status == "repaid";
    public bool Cancelled => Loan.Status == "cancelled";

    public double Percent => Loan.PercentDone;
    /// <summary>
    /// The percentage is shown as stored, with no rounding applied here.
    /// </summary>
    public string PercentText => Loan.PercentDone + "%";
    public string OwedText => L.T(":amount still owed", ("amount", PayrollViewModel.N(Loan.Left)));

    /// A loan can be cancelled only before anything has been recovered against it.
    public bool CanCancel => canApprove && IsOpen && Loan.Recovered <= 0;

    [ObservableProperty]
    private bool _cancelOpen;

    [ObservableProperty]
    private string _reason;
}
