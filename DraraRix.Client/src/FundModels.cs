namespace DraraRix.Client;

// One member row of the fund table.
public sealed record FundMember(
    FundMemberStaff Staff,
    decimal Employee,
    decimal Employer,
    decimal Balance,
    decimal PaidOut,
    decimal LoanOwed,
    decimal CanBorrow);

// A withdrawal from the fund.
public sealed record FundPayout(
    string Id,
    string StaffId,
    string FullName,
    decimal Employee,
    decimal Employer,
    string Note,
    DateTimeOffset CreatedAt,
    string? VoucherNo,
    string? Method,
    string? EntryDate,
    bool Reversed);

// A loan against the fund.
public sealed record FundLoan(
    string Id,
    string StaffId,
    string? VoucherId,
    decimal Amount,
    decimal MonthlyRecovery,
    decimal Recovered,
    string GivenOn,
    string? Reason,
    string Status,
    string? CancelReason,
    DateTimeOffset? CreatedAt,
    string FullName,
    string? VoucherNo,
    string? Method,
    decimal Left,
    int PercentDone);
