/*
 * Immutable positional records that carry library lending rules, single loan details with their
 * borrower and fine fields, and collection totals; they hold data only and compare by value.
 */
using System;

namespace DraraRix.Client;

public sealed record LibraryRules(int LoanDays, int MaxBooks, int FinePerDay, int FineCap);

public sealed record LibraryLoan(
    string Id, string CopyId, string? StudentId, string? StaffId,
    string IssuedOn, string DueOn, string? ReturnedOn, string? Outcome,
    decimal Fine, string FineStatus, string? WaiveReason, string? ChargeId,
    int AccessionNo, string Title, string Borrower, string BorrowerNo, string BorrowerLabel,
    DateTimeOffset? UpdatedAt, int Late, int FineSoFar);

public sealed record LibraryCounts(int Titles, int Copies, int Issued, int Available, int Lost);
