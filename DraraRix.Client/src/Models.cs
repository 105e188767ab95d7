using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

/// <summary>A student on the statement.</summary>
public sealed record StatementStudent(
    string Id, string Name, [property: JsonPropertyName("admission")] string AdmissionNo, [property: JsonPropertyName("father")] string FatherName,
    string Status, string RollNo, [property: JsonPropertyName("cls")] string Class);

/// <summary>The family a statement belongs to.</summary>
public sealed record StatementFamily(string Code, string Name);

/// <summary>
/// One line on a family statement. Charged and Paid are the debit and credit
/// of the row; Balance is the running balance once the row is applied.
/// </summary>
public sealed record StatementRow(
    string Date, string Text, string Note, string Ref,
    decimal? Charged, decimal? Paid, decimal Balance);

/// <summary>
/// A family statement: the balance carried in with the period, the rows that
/// moved it, and where it stands now.
/// </summary>
public sealed record Statement(
    IReadOnlyList<StatementStudent> Students,
    StatementFamily Family,
    string From,
    string To,
    decimal Opening,
    [property: JsonPropertyName("lines")] IReadOnlyList<StatementRow> Rows,
    decimal Charged,
    decimal Paid,
    decimal Closing,
    decimal Concessions,
    decimal Upcoming);
