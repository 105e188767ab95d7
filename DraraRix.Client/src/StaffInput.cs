using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>One allowance / deduction edited in the staff form.</summary>
public sealed record StaffLineInput(string Name, decimal Amount);

/// <summary>The staff fields sent when a member is created or updated; <see cref="Id"/>
/// names the member being edited.</summary>
public sealed record StaffForm(
    string FullName, string Designation, decimal BasicSalary, string JoinedOn,
    string? Id = null,
    string? FullNameUr = null, string? FatherName = null, string? Cnic = null,
    string? Phone = null, string? Department = null,
    string? BankName = null, string? AccountNo = null,
    IReadOnlyList<StaffLineInput>? Allowances = null,
    IReadOnlyList<StaffLineInput>? Deductions = null,
    string? UserId = null,
    bool DeductTax = true, bool PfMember = false,
    string? Ntn = null, string? BiometricPin = null)
{
    /// <summary>Prefill for an edit — every editable field a member already
    /// carries, with the line sets copied out so the form edits its own lists.</summary>
    public static StaffForm From(StaffMember s) => new(
        s.FullName, s.Designation, s.BasicSalary, s.JoinedOn,
        Id: s.Id, FullNameUr: s.FullNameUr, FatherName: s.FatherName,
        Cnic: s.Cnic, Phone: s.Phone, Department: s.Department,
        BankName: s.BankName, AccountNo: s.AccountNo,
        Allowances: s.AllowanceList.Select(a => new StaffLineInput(a.Name, a.Amount)).ToList(),
        Deductions: s.DeductionList.Select(a => new StaffLineInput(a.Name, a.Amount)).ToList(),
        UserId: s.UserId, DeductTax: s.DeductTax, PfMember: s.PfMember,
        Ntn: s.Ntn, BiometricPin: s.BiometricPin);
}

/// <summary>The payroll policy the settings block edits — shift start, grace
/// minutes, lates per day and paid-leave days.</summary>
public sealed record StaffPolicy(
    string StartsAt, int GraceMinutes, int LatesPerDay, int PaidLeaveDays);
