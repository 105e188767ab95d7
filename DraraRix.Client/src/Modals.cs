/*
 * Immutable payroll records: one payslip per staff member, carrying pay figures and employee
 * details, and a page holding one run with its slips and approval state.
 */
namespace DraraRix.Client;

/// <summary>
/// Gross, TotalDeductions and Net are stored as given; the record neither derives nor checks them
/// against the component amounts.
/// </summary>
public sealed record Payslip(
    string Id, string RunId, string StaffId, decimal Basic,
    decimal UnpaidDays, decimal UnpaidDeduction, decimal AdvanceRecovery, decimal Bonus, decimal OtherDeduction, string Note,
    decimal Gross, decimal TotalDeductions, decimal Net, string SnapshotId, bool UnpaidManual, decimal IncomeTax, decimal PfEmployee, decimal PfEmployer,
    IReadOnlyList<PayLine> AllowanceList, IReadOnlyList<PayLine> DeductionList,
    string FullName, string FullNameUr, string EmployeeNo, string Designation, string Cnic, string BankName, string AccountNo, string JoinedOn);
/// <summary>
/// Nothing here ties the slips' RunId to Run; the creator keeps them consistent.
/// </summary>
public sealed record PayrollRunPage(PayrollRun Run, IReadOnlyList<Payslip> Slips, string Month, string ApprovedBy, bool CanApprove);
