/*
 * Immutable records for a library desk view and for the outcomes of issuing, returning and losing
 * a loan, each outcome carrying a message, template and arguments, with some properties mapped to
 * different JSON field names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraraRix.Client;

public sealed record LibraryDesk(IReadOnlyList<LibraryLoan> Overdue, IReadOnlyList<LibraryLoan> DueToday, IReadOnlyList<LibraryLoan> Recent, LibraryCounts Counts, decimal FinesMonth, LibraryRules Rules);

public sealed record LibraryBorrower(string Kind, string Id, string Name, string Label);

/// <summary>
/// DueOn serializes as the JSON field "due".
/// </summary>
public sealed record LibraryIssued([property: JsonPropertyName("due")] string DueOn, string Message, string Template, IReadOnlyDictionary<string, string> Args);

/// <summary>A return settled, with the fine and whether it was waived.</summary>
public sealed record LibraryReturn(string Title, string Borrower, int LateDays, decimal Fine, bool Waived);

/// <summary>
/// Nests the settled LibraryReturn beside its message fields.
/// </summary>
public sealed record LibraryReturned(LibraryReturn Returned, string Message, string Template, IReadOnlyDictionary<string, string> Args);

/// <summary>
/// Amount serializes as the JSON field "charged".
/// </summary>
public sealed record LibraryLost([property: JsonPropertyName("charged")] decimal Amount, string Message, string Template, IReadOnlyDictionary<string, string> Args);
