namespace DraraRix.Client;

/// <summary>Backend enriched per-month row for the Tax Ledger. The server computes
/// withheld, staff count, submission linkage and the derived deposit state; the client just
/// renders. <c>State</c> is one of: <c>due</c>, <c>awaiting_submission</c>,
/// <c>partial</c>, <c>paid</c>, <c>extra_withheld</c>.</summary>
public sealed record TaxMonth(string Month, decimal Withheld, int Staff, bool PaidPayroll,
    TaxDeposit? Deposit, string State);

/// <summary>Active deposit receipt (a voided deposit is historical, not active).</summary>
public sealed record TaxDeposit(string Id, string VoucherId, string Month,
    string CprNo, string DepositedOn, decimal Amount, string CreatedBy, DateTimeOffset CreatedAt,
    DateTimeOffset? VoidedAt, string? VoidedBy, string? VoidReason);

/// <summary>
/// Sums for the whole year as sent by the server; Deposited is a separate figure from Withheld, so
/// the two can differ when a month is partial or has extra withheld.
/// </summary>
public sealed record TaxTotals(decimal Withheld, decimal Deposited);

/// <summary>
/// Voided deposits are listed here apart from Months, whose Deposit holds only an active receipt.
/// </summary>
public sealed record TaxYearSummary(int Year, IReadOnlyList<TaxMonth> Months,
    TaxTotals Totals, IReadOnlyList<TaxDeposit> Voided);
