/*
 * Immutable records hold one month's fee billing, read with System.Text.Json. MonthlyFees nests
 * per-section MonthlySection rows, a MonthlyTotals summary, the selectable months and the default
 * due, validity and late-fee values.
 */
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// NotBilled is read from the JSON key "not_raised".
/// </summary>
public sealed record MonthlySection(string Id, string Class, string Section, int Students, decimal PerStudent,
    decimal Expected, int RaisedStudents, decimal Raised, decimal Concession,
    int OnChallan, decimal Paid, [property: JsonPropertyName("not_raised")] int NotBilled, int ToIssue);

/// <summary>
/// ToCollect is read from the JSON key "balance".
/// </summary>
public sealed record MonthlyTotals(int Students, decimal Expected, decimal Raised, decimal Concession,
    int RaisedStudents, int OnChallan, decimal Paid, [property: JsonPropertyName("balance")] decimal ToCollect);

/// <summary>
/// RaisedAll and the three Default values map to the JSON keys "all_raised", "due_on",
/// "valid_until" and "late_fee".
/// </summary>
public sealed record MonthlyFees(string Month, System.Collections.Generic.IReadOnlyList<MonthlySection> Rows, MonthlyTotals Totals,
    [property: JsonPropertyName("all_raised")] bool RaisedAll, bool CanRaise, bool CanIssue, System.Collections.Generic.IReadOnlyList<string> Months,
    [property: JsonPropertyName("due_on")] string DefaultDue, [property: JsonPropertyName("valid_until")] string DefaultValid,
    [property: JsonPropertyName("late_fee")] decimal DefaultLate, decimal MinChallan);
