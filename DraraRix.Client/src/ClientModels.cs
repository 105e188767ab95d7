/*
 * Immutable records that System.Text.Json fills from account data: a student, a fee summary,
 * individual dues with a display date, and siblings with what each owes.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>
/// Class is bound to the JSON key class_name.
/// </summary>
public sealed record AccountStudent(
    string Id,
    string AdmissionNo,
    string Name,
    string NameUr,
    string FatherName,
    string Status,
    [property: JsonPropertyName("class_name")] string Class,
    string RollNo,
    string FamilyCode,
    string FamilyName);

public sealed record Summary(
    decimal Dues,
    decimal Concessions,
    decimal Paid,
    decimal Advance,
    decimal Outstanding,
    decimal Payable,
    decimal Overdue,
    IReadOnlyList<string> Months);

public sealed record Due(
    string Id,
    string Head,
    string Period,
    string DueOn,
    decimal Amount,
    decimal Concession,
    decimal Paid,
    decimal Balance,
    bool Overdue)
{
    /// <summary>
    /// Parses DueOn with the invariant culture and renders a two-digit day plus abbreviated month;
    /// text that does not parse as a date is shown unchanged.
    /// </summary>
    public string DueOnText => DateOnly.TryParse(DueOn, System.Globalization.CultureInfo.InvariantCulture, out var d)
        ? d.ToString("dd MMM", System.Globalization.CultureInfo.InvariantCulture)
        : DueOn;
}

/// <summary>
/// Name is read from the JSON key full_name.
/// </summary>
public sealed record Sibling(string Id, string AdmissionNo, [property: JsonPropertyName("full_name")] string Name, decimal Payable);
