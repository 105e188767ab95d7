using System.Collections.Generic;
using System.Text.Json.Serialization;
using DraraRix.Client;

namespace DraraRix.Client;

/// <summary>
/// One staff member in the directory, with pay details, allowances,
/// deductions, advances owed and fund balance.
/// </summary>
public sealed record StaffMember(
    string Id,
    string UserId,
    string EmployeeNo,
    string FullName,
    string FullNameUr,
    string FatherName,
    string Cnic,
    string Phone,
    string Designation,
    string Department,
    string JoinedOn,
    string LeftOn,
    string Status,
    string BankName,
    string AccountNo,
    decimal BasicSalary,
    bool DeductTax,
    bool PfMember,
    string Ntn,
    string BiometricPin,
    IReadOnlyList<PayLine> AllowanceList,
    IReadOnlyList<PayLine> DeductionList,
    decimal Gross,
    decimal AdvanceOwed,
    decimal? FundBalance);

/// <summary>One row in the Login dropdown — a staff member who can sign in.</summary>
public sealed record SignInChoice(string Id, string Name);

/// <summary>
/// Everything the Staff page needs in one shot: the paged staff list, the
/// payroll totals, the permissions and who can sign in. The VM reads
/// <c>Directory.Staff</c> rather than <c>Directory.List.Items</c>.
/// </summary>
public sealed record StaffDirectory(
    PagedList<StaffMember> List,
    decimal Payroll,
    int Active,
    decimal AdvancesOwed,
    [property: JsonPropertyName("left")] bool ShowLeft,
    bool CanManage,
    [property: JsonPropertyName("can_payroll")] bool CanAdvance,
    [property: JsonPropertyName("sign_ins")] IReadOnlyList<SignInChoice> Users)
{
    /// <summary>
    /// Staff is a read-through alias for List.Items, so it always reflects the same page the
    /// PagedList holds; it stores no copy of its own. Replacing List with a new page changes what
    /// Staff returns, and code reading either property sees identical rows.
    /// </summary>
    public IReadOnlyList<StaffMember> Staff => List.Items;
}
