using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>The per-school payroll statutory rules (mirrors the BFF PayrollSettings view).</summary>
public sealed record PayrollRules(decimal PfEmployeePct, decimal PfEmployerPct);

/// <summary>A run's bookkeeping envelope (mirrors the BFF PayrollRun view).</summary>
public sealed record PayrollRun(
    string Id, string CampusId, string Month, string Status,
    decimal Gross, decimal Deductions, decimal Net, int StaffCount,
    string CreatedBy, string ApprovedBy, DateTimeOffset? ApprovedAt, string PaidOn,
    DateTimeOffset? CreatedAt, DateTimeOffset? UpdatedAt);

/// <summary>One progressive Income Tax slab (mirrors the BFF TaxSlabDto).</summary>
public sealed record TaxSlab(decimal From, [property: JsonPropertyName("fixed_amount")] decimal Fixed, [property: JsonPropertyName("rate_pct")] double RatePercent);

/// <summary>The Payroll home envelope — runs, month options, the school's rules, the FY slab
/// table, and whether the caller may draft.</summary>
public sealed record PayrollHome(
    IReadOnlyList<PayrollRun> Runs, IReadOnlyList<string> Months,
    PayrollRules Rules, bool CanApprove,
    int TaxYear, [property: JsonPropertyName("tax_slabs")] IReadOnlyList<TaxSlab> Slabs);

/// <summary>
/// The reply after saving the payroll rules, carrying the rules as saved and a Message. Template
/// and Args are nullable and may both be absent, so readers must fall back to Message rather than
/// assume a template and its string arguments are present.
/// </summary>
public sealed record RulesSaved(
    PayrollRules Rules, string Message,
    string? Template, IReadOnlyDictionary<string, string>? Args);
