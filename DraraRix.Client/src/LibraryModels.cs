/*
 * Immutable records compared by value: saved library rules with their message details, and one
 * student's loan with its fine.
 */
using System.Collections.Generic;

namespace DraraRix.Client;

public sealed record LibraryRulesSaved(LibraryRules Rules, string Message, string Template, IReadOnlyDictionary<string, string> Args);
public sealed record LibraryStudentLoan(string IssuedOn, string DueOn, string ReturnedOn, string Outcome, decimal Fine, string FineStatus, int AccessionNo, string Title, string? Author);
