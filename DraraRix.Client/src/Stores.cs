/*
 * Immutable records that carry tax-certificate and provident-fund member data, where a
 * TaxCertificate bundles one staff member with monthly rows and overall figures.
 */
namespace DraraRix.Client;

// ── Tax certificates ───────────────────────────────────────────────────────

public sealed record CertificateStaff(
    string Id, string EmployeeNo, string FullName, string FatherName,
    string Cnic, string Ntn, string Designation,
    string JoinedOn, string? LeftOn, string Status);

public sealed record TaxCertificateMonth(
    string Month, string? PaidOn,
    decimal Gross, decimal Tax,
    string? DepositedOn, string? CprNo);

/// <summary>
/// Gross, Tax and Undeposited are stored values, so nothing here ensures they match the Months
/// list.
/// </summary>
public sealed record TaxCertificate(
    CertificateStaff Staff,
    IReadOnlyList<TaxCertificateMonth> Months,
    decimal Gross, decimal Tax, int Undeposited);

public sealed record FundMemberStaff(
    string Id, string FullName, string EmployeeNo,
    string? Designation, string Status, string? LeftOn, bool PfMember);
